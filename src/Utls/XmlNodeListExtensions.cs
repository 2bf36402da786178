using System;
using System.Linq;
using System.Xml;

namespace MovieMaker.TemplateModule.Utls
{
    public static class XmlNodeListExtensions
    {
        /// <summary>
        /// The first node that matches, or null.
        /// </summary>
        public static XmlNode SelectSingleNode(this XmlNodeList nodes, Func<XmlNode, bool> predicate)
        {
            return nodes?.Cast<XmlNode>().FirstOrDefault(predicate);
        }
    }
}
