namespace GiftBox.Extension.DataManager
{
    public enum EventLogLevel
    {
        Error,
        Critical
    }
}
