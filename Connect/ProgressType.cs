namespace Connect
{
    public enum ProgressResultType { Success, Timeout, Cancelled }

    /// <summary>
    /// One report of the firmware update: a percentage, or the result at the end. A value report
    /// carries Success.
    /// </summary>
    public class ProgressType
    {
        public ProgressType(int value)
        {
            Value = value;
            Result = ProgressResultType.Success;
        }

        public ProgressType(ProgressResultType result)
        {
            Result = result;
        }

        public int Value { get; private set; }
        public ProgressResultType Result { get; private set; }
    }
}
