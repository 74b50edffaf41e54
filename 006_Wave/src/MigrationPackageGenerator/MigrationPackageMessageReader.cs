/*
 * Fills this collection from an XML package list: it walks the root's children, keeps description
 * and version text, and hands each package element's content to a MigrationPackageReader, whose
 * parsed result is added to the list. Any exception ends reading and is shown in a message box
 * instead of being thrown, so packages read before the error stay in the collection.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Globalization;

namespace MigrationPackageGenerator
{
	/// <summary> Parsing of XMLFormat of the MigrationPackageMessageList </summary>
	public class MigrationPackageMessageReader : MigrationPackageCollection
	{
		private XmlReader xreader;
		private string Description;

		// Constructor
		public MigrationPackageMessageReader(XmlReader reader)
		{
			xreader = reader;
		}

		/// <summary>Read messagepackages from xml</summary>
		public void Read()
		{
			String innerxml;
			NameTable nt;
			XmlNamespaceManager xnm;
			XmlParserContext ctxt;

			try 
			{
				// MoveToContent lands on the root element and Read steps to its first child, so
				// the loop sees only the root's children.
				xreader.MoveToContent();
				xreader.Read();



				while(!xreader.EOF)
				{
					switch(xreader.Name)
					{
						// ReadElementString and ReadInnerXml move the reader past the whole
						// element, so these cases need no extra Read.
						case "description" :
							this.Description = xreader.ReadElementString("description");
							break;
						case "version" :
							this.Description = xreader.ReadElementString("version");
							break;
						case "package" :
							// Only the children of package are kept; they are parsed again below
							// as an element fragment, so several top-level elements are allowed.
							innerxml = xreader.ReadInnerXml();
							
							nt = new NameTable();
							xnm = new XmlNamespaceManager(nt);
							// The new context carries over the outer reader's xml:lang and
							// xml:space but starts with an empty namespace table.
							ctxt = new XmlParserContext(null, xnm, xreader.XmlLang, xreader.XmlSpace);

							XmlTextReader xtr = new XmlTextReader(innerxml, XmlNodeType.Element, ctxt);
							// With no resolver, external resources named in the fragment are not
							// fetched.
							xtr.XmlResolver = null;
							
							MigrationPackageReader mpr = new MigrationPackageReader(xtr);
							mpr.Read();

							List.Add(mpr);

							break;
						default:
							// Advancing one node here keeps unknown nodes, whitespace and end tags
							// from stalling the loop.
							xreader.Read();
							break;						
					}
				}
			}
			catch(Exception e)
			{
		

				int MessageBoxRight = 0;

				// On right-to-left UI cultures the message box text reads right to left.
				if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
				{
					MessageBoxRight = (int)MessageBoxOptions.RtlReading;
				}

				MessageBox.Show(e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, (MessageBoxOptions)MessageBoxRight);//OKOnly
			}
		}
	}
}
