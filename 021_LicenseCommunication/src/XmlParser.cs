/*
 * Wraps an XmlDocument so callers can load XML from a file or a string, read or overwrite the text
 * of the nth element with a given tag, and serialize the document back out. Every lookup searches
 * the whole document by tag name in document order with a zero-based index. Lookups throw a plain
 * Exception when fewer than index+1 elements match. The license request code uses it both to fill
 * the SOAP template and to read the reply.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;

namespace LicenseCommunication
{
	/// <summary>
	/// Interface definition for class XmlParser.
	/// </summary>
	internal interface IXmlParser
	{
		void LoadXmlFile(string xmlFile);

		void LoadXmlStr(string xmlStr);

		string GetXmlStr();

        string GetUTF8Xml();

		void GetXmlNodeData(string nodeName, int index, out string nodeData);


		void SetXmlNodeData(string nodeName, int index, string nodeData);


		int GetNodeCount(string nodeName);

        string GetXml(System.Text.Encoding encoding);
	}

	public class XmlParser : IXmlParser
	{
		protected XmlDocument xmlDoc;
		public XmlDocument XmlDocument {get{return xmlDoc;}}


		public XmlParser()
		{
			xmlDoc = new XmlDocument();
			// With no resolver, external resources referenced from loaded XML are not fetched.
			xmlDoc.XmlResolver = null;
		}


		public void LoadXmlFile(string xmlFile)
		{
			string xmlStr;
			StreamReader srdr = new StreamReader(xmlFile);
			xmlStr = srdr.ReadToEnd();
			srdr.Close();
			xmlDoc.LoadXml(xmlStr);
		}


        public void LoadXmlStr(string xmlStr)
        {
            xmlDoc.LoadXml(xmlStr);
        }


        /// <summary>
        /// Matches elements at any depth, so "id" finds the first id anywhere in the tree, not just
        /// under the root; asking for index 2 when only two match throws.
        /// </summary>
        public void GetXmlNodeData(string nodeName, int index, out string nodeData)
		{
			nodeData = "";
			XmlElement root = xmlDoc.DocumentElement;
			XmlNodeList nodes = xmlDoc.GetElementsByTagName(nodeName);
			if(nodes.Count < 1 || nodes.Count <= index)
				throw new System.Exception("Index out of bound.");
			
			XmlNode changedNode = nodes[index];
			nodeData = changedNode.InnerText;
		}


		/// <summary>
		/// Same bounds rule as GetXmlNodeData, but returns the node itself so callers can walk its
		/// children.
		/// </summary>
		public XmlNode GetXmlNode(string nodeName, int index)
		{
			XmlNode changedNode = null;
			XmlElement root = xmlDoc.DocumentElement;
			XmlNodeList nodes = xmlDoc.GetElementsByTagName(nodeName);

			if(nodes.Count < 1 || nodes.Count <= index)
				throw new System.Exception("Index out of bound.");
			
			changedNode = nodes[index];
			return changedNode;
		}

		public string GetXmlNodeData(string nodeName, int index)
		{
			string nodeData;
			GetXmlNodeData(nodeName, index, out nodeData);
            return nodeData;
		}

		/// <summary>
		/// Assigning InnerText replaces all existing children of the element with one text node,
		/// and markup characters in nodeData are escaped.
		/// </summary>
		public void SetXmlNodeData(string nodeName, int index, string nodeData)
		{
			XmlElement root = xmlDoc.DocumentElement;
			XmlNodeList nodes = xmlDoc.GetElementsByTagName(nodeName);
			if(nodes.Count < 1 || nodes.Count <= index)
				throw new System.Exception("Index out of bound.");
			
			XmlNode changedNode = nodes[index];
			changedNode.InnerText = nodeData;
				
		}

		/// <summary>
		/// Returns zero instead of throwing when nothing matches.
		/// </summary>
		public int GetNodeCount(string nodeName)
		{
			XmlElement root = xmlDoc.DocumentElement;
			XmlNodeList nodes = xmlDoc.GetElementsByTagName(nodeName);
			return nodes.Count;

		}

		public string GetXmlStr()
		{
			string xmlStr="";
            StringWriter sw =  new StringWriter();
			xmlDoc.Save(sw);
            xmlStr = sw.ToString();
			return xmlStr;
		}

        /// <summary>
        /// Writes the document with three-space indentation into memory and decodes the bytes with
        /// the same encoding, so the returned string matches what would be sent in that encoding.
        /// </summary>
        public string GetXml(System.Text.Encoding encoding)
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(ms, encoding);

            writer.Formatting = Formatting.Indented;
            writer.Indentation = 3;
            xmlDoc.Save(writer);
            byte[] buffer = ms.ToArray();

            char[] chars = encoding.GetChars(buffer);

            string sReturnString = new string(chars);

            return sReturnString;
        }


        /// <summary>
        /// UTF-8 form used when the SOAP request is composed.
        /// </summary>
        public string GetUTF8Xml()
        {
            return GetXml(System.Text.Encoding.UTF8);
        }
	}
}
