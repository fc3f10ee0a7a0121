using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Figure_JalnoVia.SELTERIO.FigureCloud.Utils
{
    // JSON read through the framework's JSON-to-XML reader: objects and arrays become Node_Object
    // (array items under "item"), strings, numbers and booleans Node_ValueString.
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Json
    {
        public class Node
        {
            protected string value;

            public bool AsBool()
            {
                return value == "true";
            }
        }

        public class Node_ValueString : Node
        {
            public Node_ValueString(string text)
            {
                value = text;
            }

            public static explicit operator string(Node_ValueString node)
            {
                return node == null ? null : node.value;
            }
        }

        public class Node_Object : Node
        {
            private readonly Dictionary<string, Node> _children = new Dictionary<string, Node>();

            public Node this[string key]
            {
                get
                {
                    Node node;
                    _children.TryGetValue(key, out node);
                    return node;
                }
                internal set { _children[key] = value; }
            }
        }

        public static Node Parse(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(data, XmlDictionaryReaderQuotas.Max))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                return ToNode(doc.DocumentElement);
            }
        }

        private static Node ToNode(XmlElement element)
        {
            string type = element.GetAttribute("type");
            if (type != "object" && type != "array")
                return type == "null" ? null : new Node_ValueString(element.InnerText);
            Node_Object obj = new Node_Object();
            foreach (XmlElement child in element.SelectNodes("*"))
            {
                obj[child.HasAttribute("item") ? child.GetAttribute("item") : child.LocalName] = ToNode(child);
            }
            return obj;
        }
    }
}
