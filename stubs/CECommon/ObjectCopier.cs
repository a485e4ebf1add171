// Stand-in for the workflow host's common library (CECommon): deep copies of objects.
using System.Text.Json;

namespace CECommon
{
    public static class ObjectCopier
    {
        /// <summary>
        /// Returns a deep copy made by serializing the object and reading it back.
        /// </summary>
        public static T Clone<T>(T source)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
        }
    }
}
