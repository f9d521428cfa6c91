/*
 * Converts ErrorInfo to and from JSON through a wrapper type that holds either a whole ErrorInfo
 * or its key, type and argument parts.
 */
using Lannoto.Common.Error;
using Newtonsoft.Json;

namespace Lannoto.WindowsAgent.Contracts
{
    public class JsonErrorInfo
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string[] Arguments { get; set; }

        public ErrorInfo ErrorInfo { get; set; }

        public JsonErrorInfo()
        {
        }

        public JsonErrorInfo(ErrorInfo errorInfo)
        {
            ErrorInfo = errorInfo;
        }
    }

    public static class JsonErrorInfoMappers
    {
        public static string ToJsonString(this ErrorInfo errorInfo)
        {
            // Only ErrorInfo is set, so Key, Type and Arguments serialize as null.
            var json = new JsonErrorInfo(errorInfo);
            return JsonConvert.SerializeObject(json);
        }
        
        public static ErrorInfo ToErrorInfo(this string errorInfoString)
        {
            var json = (JsonErrorInfo) JsonConvert.DeserializeObject(errorInfoString, typeof(JsonErrorInfo));
            // Uses the embedded ErrorInfo when present. Otherwise it builds one from Key, Type and
            // Arguments, which lets JSON carrying only those parts still convert.
            return json.ErrorInfo ?? new ErrorInfo(json.Key, json.Type, json.Arguments);
        }
    }
}
