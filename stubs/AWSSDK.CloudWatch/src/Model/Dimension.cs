namespace Amazon.CloudWatch.Model
{
    /// <summary>
    /// Stand-in for the SDK's metric dimension, e.g. DBInstanceIdentifier = "db1".
    /// </summary>
    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
