namespace monengine4net
{
    public enum ActionType
	{
		DEBIT = 0,
		CREDIT = 1,
	}
}
