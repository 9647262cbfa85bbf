/*
 * Lists the kinds of account an IAccount can be typed as.
 */
namespace monengine4net
{
    public enum AccountType
	{
		Asset = 0,
		Liability = 1,
		Income = 2,
		Expense = 3,
		Equity = 4,
		Revenue = 5,
		Bank = 6,
		Debit = 7,
		Credit = 8,
	}
}
