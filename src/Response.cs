/*
 * Generic data-contract envelope for server answers. With T set to Default it maps the nested
 * Content string, and only members marked DataMember are serialized.
 */
using System.Runtime.Serialization;

namespace WelviFen
{
    /// <summary>
    /// 服务器应答：{"Code":0,"Data":{...}}
    /// </summary>
    [DataContract]
    public class Response<T>
    {
        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public T Data { get; set; }
    }

    /// <summary>
    /// 应答内容：{"Content":"..."}
    /// </summary>
    [DataContract]
    public class Default
    {
        [DataMember]
        public string Content { get; set; }
    }
}
