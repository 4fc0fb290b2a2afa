namespace CentralControl.BaseData
{
    /// <summary>
    /// The answer of a station call: success 1 or 0, a message and a JSON data string.
    /// </summary>
    public class ResultJson
    {
        public int success { get; set; }
        public string message { get; set; }
        public string data { get; set; }
    }

    public class NodePrecuss
    {
    }

    public class UpLineMaterialList
    {
    }

    public class LinePreInfo
    {
    }
}
