/*
 * Marks whether an IAction debits or credits its account.
 */
namespace monengine4net
{
    public enum ActionType
	{
		Debit = 0,
		Credit = 1,
	}
}
