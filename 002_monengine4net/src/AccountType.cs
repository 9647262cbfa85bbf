namespace monengine4net
{
    public enum AccountType
	{
		ASSET = 0,
		LIABILITY = 1,
		INCOME = 2,
		EXPENSE = 3,
	}
}
