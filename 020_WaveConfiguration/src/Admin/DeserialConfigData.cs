/*
 * Reads an XML policy-definition document from an XmlReader into a tree of DomainRoot, CATEGORY,
 * POLICY, PART, CULTURE, ITEM, STRING and value objects, with one hand-written reader method per
 * element type. Read_DomainRoot is the public entry point: it first registers every expected name
 * in the reader's NameTable through InitIDs, so all later matches can compare strings by
 * reference, then descends recursively from the root. Each reader consumes exactly its own
 * element, from start tag through end tag, and leaves the reader on the node after it for the
 * caller. Repeated children are collected in growing arrays through EnsureArrayIndex and trimmed
 * by ShrinkArray. Most readers throw a plain Exception reading "Unknown node" on an unexpected
 * child or on non-element content.
 */
namespace Wave.Configuration.Admin {
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Xml;
    using System;
    using System.Configuration;
    
    
        /// <summary>
        /// The id_ fields are per-instance state that every Read_DomainRoot call overwrites, so the
        /// private Read_ methods match names correctly only against the reader most recently passed
        /// to Read_DomainRoot.
        /// </summary>
        internal class DeserialConfigData {

            /// <summary>
            /// Each id_ field holds the NameTable instance of the XML name spelled like the field's
            /// suffix, as InitIDs sets it, and all matching below compares reader names to these
            /// instances with reference equality.
            /// </summary>
            private string id_EXENAME;

            private string id_POLICY;

            private string id_PART;

            private string id_CLASS;

            /// <summary>
            /// id_Item is not compared against element names: every match tests reader.NamespaceURI
            /// against it, so it is the namespace atom that each accepted element and attribute
            /// must carry.
            /// </summary>
            private string id_Item;

            private string id_EXPANDABLETEXT;

            private string id_STRINGS;

            private string id_VALUE;

            private string id_EXPLAIN;

            private string id_VALUEOFF;

            private string id_DomainRoot;

            private string id_PARTNAME;

            private string id_REQUIRED;

            private string id_CULTURE;

            private string id_KEYNAME;

            private string id_CATEGORY;

            private string id_VALUEON;

            private string id_STRING;

            private string id_MAXLEN;

            private string id_ITEMLIST;

            private string id_DEFAULT;

            private string id_TYPE;

            private string id_VALUENAME;

            private string id_WAVETYPE;

            private string id_POLICYNAME;

            private string id_ITEM;

            private string id_ITEMNAME;

            private string id_DEFCHECKED;

            private string id_MIN;

            private string id_MAX;

            private string id_NAME;

            public DeserialConfigData()
            {

            }

            /// <summary>
            /// Entry point: the reader must be positioned at or before the root element, and the
            /// result is a DomainRoot returned as object, with the reader left after the root's end
            /// tag.
            /// </summary>
            public object Read_DomainRoot(XmlReader reader) {
                object o = null;
                // InitIDs has to run before any comparison below, because the reference checks
                // hold only once the names are atomized in this reader's own NameTable.
                InitIDs(reader);
                // MoveToContent skips an XML declaration, comments, processing instructions and
                // whitespace, so a document that begins with any of these still reaches the root
                // element here.
                reader.MoveToContent();
                if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                    // The casts to object force reference comparison rather than string equality;
                    // this works because the reader hands out LocalName and NamespaceURI strings
                    // from the same NameTable that InitIDs filled, so equal names are the same
                    // instance.
                    if ((((object)(reader.LocalName) != (object)(id_DomainRoot)) || ((object) (reader.NamespaceURI) != (object)(id_Item)))) {
                        throw new Exception("Unknown node");
                    }
                    else {
                        o = Read1_DomainRoot(reader, false, true);
                    }
                }
                else {
                    // Reached when MoveToContent lands on something other than an element, for
                    // example at the end of an empty or content-free input.
                    throw new Exception("Unknown node");
                }
                return ((object)(o));
            }

            /// <summary>
            /// Reads a DomainRoot element whose children may be one CLASS, one CATEGORY and any
            /// number of STRINGS wrappers, in any order; attributes on the root are read past and
            /// ignored.
            /// </summary>
            private DomainRoot Read1_DomainRoot(XmlReader reader, bool isNullable, bool checkType) {
                DomainRoot o;
                o = new DomainRoot();
                bool[] paramsRead = new bool[3];
                // The attribute loop only walks past the attributes; MoveToElement then returns
                // the reader from the last attribute to the element, which IsEmptyElement and
                // ReadStartElement require.
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                // A self-closing <DomainRoot/> yields an object whose CLASS, CATEGORY and STRINGS
                // keep their defaults; Skip moves past the tag so the caller sees the next node.
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                // ReadStartElement consumes the start tag, and MoveToContent then skips whitespace
                // and comments so the loop begins on the first real child.
                reader.ReadStartElement();
                reader.MoveToContent();
                // The loop stops at this element's end tag or, on truncated input, at None;
                // ReadEndElement below then consumes the end tag or throws an XmlException if none
                // is there.
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        // paramsRead[0] admits CLASS only once; a second CLASS element no longer
                        // matches this branch, falls through to the final else and throws "Unknown
                        // node".
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_CLASS))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
							// ReadElementString takes the element's text and moves past its end
							// tag, and Read_CLASS turns that text into the enum, throwing on any
							// value other than the two it knows.
							o.CLASS = Read_CLASS(reader.ReadElementString());
                            paramsRead[0] = true;
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_CATEGORY))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // The single top-level CATEGORY is read recursively, including any
                            // nested CATEGORY and its POLICY children.
                            o.CATEGORY = Read_CATEGORY(reader, false, true);
                            paramsRead[1] = true;
                        }
                        else if ((((object) (reader.LocalName) == (object)(id_STRINGS)) && ((object) (reader.NamespaceURI) == (object)(id_Item))))
                        {
                            STRING[] a_1_0 = null;
                            int ca_1_0 = 0;
                            // An empty <STRINGS/> leaves a_1_0 null, and ShrinkArray with
                            // isNullable true then sets o.STRINGS to null rather than to an empty
                            // array.
                            if (reader.IsEmptyElement)
                            {
                                reader.Skip();
                            }
                            else
                            {
                                reader.ReadStartElement();
                                reader.MoveToContent();
                                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) 
                                            && (reader.NodeType != System.Xml.XmlNodeType.None)))
                                {
                                    // Inside the wrapper only STRING elements are accepted; any
                                    // other element or stray text throws.
                                    if ((reader.NodeType == System.Xml.XmlNodeType.Element))
                                    {
                                        if ((((object) (reader.LocalName) == (object)(id_STRING)) && ((object) (reader.NamespaceURI) == (object)(id_Item))))
                                        {
                                            // EnsureArrayIndex returns an array with room at index
                                            // ca_1_0, allocating 32 slots on first use and
                                            // doubling when full; the post-increment then advances
                                            // the count.
                                            a_1_0 = ((STRING[])(EnsureArrayIndex(a_1_0, ca_1_0, typeof(STRING))));
                                            a_1_0[ca_1_0++] = Read_STRING(reader, false, true);
                                        }
                                        else
                                        {
                                            throw new Exception("Unknown node");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Unknown node");
                                    }
                                    // MoveToContent after each child steps over whitespace between
                                    // siblings so the loop test sees the next element or the
                                    // wrapper's end tag.
                                    reader.MoveToContent();
                                }
                                // Consumes </STRINGS>, after which the outer loop continues with
                                // DomainRoot's remaining children.
                                reader.ReadEndElement();
                            }
                            // Trims the working array to the number actually read; for example
                            // three STRING children in a 32-slot array give a new 3-element array.
                            o.STRINGS = ((STRING[])(ShrinkArray(a_1_0, ca_1_0, typeof(STRING), true)));
                        }
                        else
                        {
                            throw new Exception("Unknown node");
                        }
                    }
                    else
                    {
                        throw new Exception("Unknown node");
                    }
                    // Every branch above leaves the reader just past the child it read, so this
                    // advances to the next sibling or to </DomainRoot>.
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a CATEGORY: a NAME attribute, then children of at most one nested CATEGORY,
            /// one KEYNAME, one EXENAME and any number of POLICY elements.
            /// </summary>
            private CATEGORY Read_CATEGORY(XmlReader reader, bool isNullable, bool checkType) {
                CATEGORY o;
                o = new CATEGORY();
                POLICY[] a_0 = null;
                int ca_0 = 0;
                bool[] paramsRead = new bool[5];
                // Only the NAME attribute is taken; any other attribute is read past without
                // effect, and the flag keeps the first matching value.
                while (reader.MoveToNextAttribute()) {
                    if (((!paramsRead[4] && ((object) (reader.LocalName) == (object)(id_NAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.NAME = reader.Value;
                        paramsRead[4] = true;
                    }
                }
                reader.MoveToElement();
                // For a self-closing CATEGORY the POLICY array is still run through ShrinkArray,
                // which turns the untouched null array into a null POLICY field.
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    o.POLICY = ((POLICY[])(ShrinkArray(a_0, ca_0, typeof(POLICY), true)));
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        // A nested CATEGORY is parsed by recursion into CATEGORY1, and only the
                        // first one is accepted; a second nested CATEGORY throws.
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_CATEGORY))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.CATEGORY1 = Read_CATEGORY(reader, false, true);
                            paramsRead[0] = true;
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_KEYNAME))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // KEYNAME and EXENAME are text-only elements; ReadElementString throws
                            // an XmlException if either holds child elements.
                            o.KEYNAME = reader.ReadElementString();
                            paramsRead[1] = true;
                        }
                        else if (((!paramsRead[2] && ((object) (reader.LocalName) == (object)(id_EXENAME))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.EXENAME = reader.ReadElementString();
                            paramsRead[2] = true;
                        }
                        else if (((!paramsRead[3] && ((object) (reader.LocalName) == (object)(id_POLICY))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // POLICY elements are unlimited and are kept in document order.
                            a_0 = ((POLICY[])(EnsureArrayIndex(a_0, ca_0, typeof(POLICY))));
                            a_0[ca_0++] = Read_POLICY(reader, false, true);
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                // With no POLICY children a_0 is still null here, so o.POLICY becomes null.
                o.POLICY = ((POLICY[])(ShrinkArray(a_0, ca_0, typeof(POLICY), true)));
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a POLICY: NAME, WAVETYPE and EXPLAIN attributes, then any number of CULTURE
            /// and PART children plus at most one each of VALUENAME, VALUEON, VALUEOFF and DEFAULT.
            /// </summary>
            private POLICY Read_POLICY(XmlReader reader, bool isNullable, bool checkType) {
                POLICY o;
                o = new POLICY();
                CULTURE[] a_0 = null;
                int ca_0 = 0;
                PART[] a_5 = null;
                int ca_5 = 0;
                // The nine flags split into element slots 2 to 5 and attribute slots 6 to 8; the
                // repeatable CULTURE and PART need no flag.
                bool[] paramsRead = new bool[9];
                // Attributes are matched before any child is read; unknown attributes are ignored
                // rather than rejected.
                while (reader.MoveToNextAttribute()) {
                    if (((!paramsRead[6] && ((object) (reader.LocalName) == (object)(id_NAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.NAME = reader.Value;
                        paramsRead[6] = true;
                    }
                    else if (((!paramsRead[7] && ((object) (reader.LocalName) == (object)(id_WAVETYPE))) 
                                && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.WAVETYPE = reader.Value;
                        paramsRead[7] = true;
                    }
                    else if (((!paramsRead[8] && ((object) (reader.LocalName) == (object)(id_EXPLAIN))) 
                                && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.EXPLAIN = reader.Value;
                        paramsRead[8] = true;
                    }
                }
                reader.MoveToElement();
                // Both arrays are shrunk even for a self-closing POLICY so that its CULTURE and
                // PART fields come out null rather than left unset by this path.
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    o.CULTURE = ((CULTURE[])(ShrinkArray(a_0, ca_0, typeof(CULTURE), true)));
                    o.PART = ((PART[])(ShrinkArray(a_5, ca_5, typeof(PART), true)));
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        // CULTURE and PART may repeat and interleave with the single-valued
                        // children; each kind keeps its own array and count.
                        if ((((object) (reader.LocalName) == (object)(id_CULTURE)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            a_0 = ((CULTURE[])(EnsureArrayIndex(a_0, ca_0, typeof(CULTURE))));
                            a_0[ca_0++] = Read_CULTURE(reader, false, true);
                        }
                        else if ((((object) (reader.LocalName) == (object)(id_PART)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            a_5 = ((PART[])(EnsureArrayIndex(a_5, ca_5, typeof(PART))));
                            a_5[ca_5++] = Read_PART(reader, false, true);
                        }
                        else if (((!paramsRead[2] && ((object) (reader.LocalName) == (object)(id_VALUENAME))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // VALUENAME, VALUEON and VALUEOFF are structured children with their
                            // own readers, unlike DEFAULT, which is plain text.
                            o.VALUENAME = Read_VALUENAME(reader, false, true);
                            paramsRead[2] = true;
                        }
                        else if (((!paramsRead[3] && ((object) (reader.LocalName) == (object)(id_VALUEON))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUEON = Read_VALUEON(reader, false, true);
                            paramsRead[3] = true;
                        }
                        else if (((!paramsRead[4] && ((object) (reader.LocalName) == (object)(id_VALUEOFF))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUEOFF = Read_VALUEOFF(reader, false, true);
                            paramsRead[4] = true;
                        }
                        else if (((!paramsRead[5] && ((object) (reader.LocalName) == (object)(id_DEFAULT))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // DEFAULT is read as the element's text only; nested markup inside it
                            // makes ReadElementString throw.
                            o.DEFAULT = reader.ReadElementString();
                            paramsRead[5] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                // Each array is trimmed to its count; a POLICY with two PART and no CULTURE
                // children ends with a 2-element PART array and a null CULTURE.
                o.CULTURE = ((CULTURE[])(ShrinkArray(a_0, ca_0, typeof(CULTURE), true)));
                o.PART = ((PART[])(ShrinkArray(a_5, ca_5, typeof(PART), true)));
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a CULTURE whose data lives only in its TYPE, ITEMNAME, POLICYNAME, EXPLAIN and
            /// PARTNAME attributes, each taken at most once.
            /// </summary>
            private CULTURE Read_CULTURE(XmlReader reader, bool isNullable, bool checkType) {
                CULTURE o;
                o = new CULTURE();
                bool[] paramsRead = new bool[5];
                while (reader.MoveToNextAttribute()) {
                    if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_TYPE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.TYPE = reader.Value;
                        paramsRead[0] = true;
                    }
                    else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_ITEMNAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.ITEMNAME = reader.Value;
                        paramsRead[1] = true;
                    }
                    else if (((!paramsRead[2] && ((object) (reader.LocalName) == (object)(id_POLICYNAME))) 
                                && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.POLICYNAME = reader.Value;
                        paramsRead[2] = true;
                    }
                    else if (((!paramsRead[3] && ((object) (reader.LocalName) == (object)(id_EXPLAIN))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.EXPLAIN = reader.Value;
                        paramsRead[3] = true;
                    }
                    else if (((!paramsRead[4] && ((object) (reader.LocalName) == (object)(id_PARTNAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.PARTNAME = reader.Value;
                        paramsRead[4] = true;
                    }
                }
                reader.MoveToElement();
                // A self-closing CULTURE, the usual form given that its data are attributes,
                // returns straight after Skip.
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                // For any child element the loop evaluates line-info conditions and then skips
                // that element. Text or other non-element content throws.
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        if (((reader is System.Xml.IXmlLineInfo ? ((System.Xml.IXmlLineInfo) reader).LineNumber : 0) > 0)) {
                        }
                        if (((reader is System.Xml.IXmlLineInfo ? ((System.Xml.IXmlLineInfo) reader).LinePosition : 0) > 0)) {
                        }
                        reader.Skip();
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                // Consumes </CULTURE> after any skipped children.
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a PART: NAME, TYPE, REQUIRED, WAVETYPE, MIN and MAX attributes, then children
            /// of repeatable CULTURE, a single ITEMLIST wrapper per occurrence, and at most one of
            /// each remaining element.
            /// </summary>
            private PART Read_PART(XmlReader reader, bool isNullable, bool checkType) {
                PART o;
                o = new PART();
                CULTURE[] a_0 = null;
                int ca_0 = 0;
                // Slots 1 to 8 flag child elements and slots 10 to 15 flag attributes, which keeps
                // the attribute REQUIRED and the element REQUIRED apart.
                bool[] paramsRead = new bool[16];
                while (reader.MoveToNextAttribute()) {
                    if (((!paramsRead[10] && ((object) (reader.LocalName) == (object)(id_NAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.NAME = reader.Value;
                        paramsRead[10] = true;
                    }
                    else if (((!paramsRead[11] && ((object) (reader.LocalName) == (object)(id_TYPE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
						// TYPE is converted through Read_PARTTYPE, so an unrecognized value aborts
						// the whole parse with "Invalid PART type".
						o.TYPE = Read_PARTTYPE(reader.Value);
                        paramsRead[11] = true;
                    }
                    else if (((!paramsRead[12] && ((object) (reader.LocalName) == (object)(id_REQUIRED))) 
                                && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        // REQUIRED can arrive as an attribute here and as a child element below;
                        // since attributes are read first, a REQUIRED element overwrites the
                        // attribute value.
                        o.REQUIRED = reader.Value;
                        paramsRead[12] = true;
                    }
                    else if (((!paramsRead[13] && ((object) (reader.LocalName) == (object)(id_WAVETYPE))) 
                                && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.WAVETYPE = reader.Value;
                        paramsRead[13] = true;
                    }
                    else if (((!paramsRead[14] && ((object) (reader.LocalName) == (object)(id_MIN))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.MIN = reader.Value;
                        paramsRead[14] = true;
                    }
                    else if (((!paramsRead[15] && ((object) (reader.LocalName) == (object)(id_MAX))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                        o.MAX = reader.Value;
                        paramsRead[15] = true;
                    }
                }
                reader.MoveToElement();
                // For a self-closing PART only CULTURE needs shrinking, which sets it to null;
                // ITEMLIST stays at its default.
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    o.CULTURE = ((CULTURE[])(ShrinkArray(a_0, ca_0, typeof(CULTURE), true)));
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                // As in the other readers, non-element nodes that MoveToContent stops on, such as
                // text inside a PART, throw.
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        // CULTURE children of a PART use the same attribute-only reader as those
                        // of POLICY and ITEM.
                        if ((((object) (reader.LocalName) == (object)(id_CULTURE)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            a_0 = ((CULTURE[])(EnsureArrayIndex(a_0, ca_0, typeof(CULTURE))));
                            a_0[ca_0++] = Read_CULTURE(reader, false, true);
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_VALUENAME))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUENAME = Read_VALUENAME(reader, false, true);
                            paramsRead[1] = true;
                        }
                        else if (((!paramsRead[2] && ((object) (reader.LocalName) == (object)(id_REQUIRED))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            // MAXLEN, EXPANDABLETEXT, DEFCHECKED and DEFAULT, like this element,
                            // are stored as raw strings with no parsing or range check.
                            o.REQUIRED = reader.ReadElementString();
                            paramsRead[2] = true;
                        }
                        else if (((!paramsRead[3] && ((object) (reader.LocalName) == (object)(id_MAXLEN))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.MAXLEN = reader.ReadElementString();
                            paramsRead[3] = true;
                        }
                        else if (((!paramsRead[4] && ((object) (reader.LocalName) == (object)(id_EXPANDABLETEXT))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.EXPANDABLETEXT = reader.ReadElementString();
                            paramsRead[4] = true;
                        }
                        else if (((!paramsRead[5] && ((object) (reader.LocalName) == (object)(id_DEFCHECKED))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.DEFCHECKED = reader.ReadElementString();
                            paramsRead[5] = true;
                        }
                        else if (((!paramsRead[6] && ((object) (reader.LocalName) == (object)(id_VALUEON))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUEON = Read_VALUEON(reader, false, true);
                            paramsRead[6] = true;
                        }
                        else if (((!paramsRead[7] && ((object) (reader.LocalName) == (object)(id_VALUEOFF))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUEOFF = Read_VALUEOFF(reader, false, true);
                            paramsRead[7] = true;
                        }
                        else if (((!paramsRead[8] && ((object) (reader.LocalName) == (object)(id_DEFAULT))) 
                                    && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.DEFAULT = reader.ReadElementString();
                            paramsRead[8] = true;
                        }
                        else if ((((object) (reader.LocalName) == (object)(id_ITEMLIST)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            ITEM[] a_1_0 = null;
                            int ca_1_0 = 0;
                            // An empty <ITEMLIST/> gives a null ITEMLIST, because the unused array
                            // is shrunk with isNullable true.
                            if (reader.IsEmptyElement) {
                                reader.Skip();
                            }
                            else {
                                reader.ReadStartElement();
                                reader.MoveToContent();
                                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                                        // Only ITEM elements are allowed inside the list; anything
                                        // else throws.
                                        if ((((object) (reader.LocalName) == (object)(id_ITEM)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                                            a_1_0 = ((ITEM[])(EnsureArrayIndex(a_1_0, ca_1_0, typeof(ITEM))));
                                            a_1_0[ca_1_0++] = Read_ITEM(reader, false, true);
                                        }
                                        else {
                                            throw new Exception("Unknown node");
                                        }
                                    }
                                    else {
                                        throw new Exception("Unknown node");
                                    }
                                    reader.MoveToContent();
                                }
                                reader.ReadEndElement();
                            }
                            // Shrinking happens after the wrapper's end tag has been consumed, and
                            // an ITEMLIST with five ITEM children yields a 5-element array.
                            o.ITEMLIST = ((ITEM[])(ShrinkArray(a_1_0, ca_1_0, typeof(ITEM), true)));
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                // CULTURE is trimmed once at the end, after every child of the PART has been seen.
                o.CULTURE = ((CULTURE[])(ShrinkArray(a_0, ca_0, typeof(CULTURE), true)));
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads an ITEM whose data are all child elements: at most one NAME, VALUE and DEFAULT
            /// and any number of CULTURE; attributes are ignored.
            /// </summary>
            private ITEM Read_ITEM(XmlReader reader, bool isNullable, bool checkType) {
                ITEM o;
                o = new ITEM();
                CULTURE[] a_1 = null;
                int ca_1 = 0;
                bool[] paramsRead = new bool[4];
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    o.CULTURE = ((CULTURE[])(ShrinkArray(a_1, ca_1, typeof(CULTURE), true)));
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        // NAME, VALUE and DEFAULT are text-only; a repeat of any of them fails its
                        // flag check and throws.
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_NAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.NAME = reader.ReadElementString();
                            paramsRead[0] = true;
                        }
                        else if ((((object) (reader.LocalName) == (object)(id_CULTURE)) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            a_1 = ((CULTURE[])(EnsureArrayIndex(a_1, ca_1, typeof(CULTURE))));
                            a_1[ca_1++] = Read_CULTURE(reader, false, true);
                        }
                        else if (((!paramsRead[2] && ((object) (reader.LocalName) == (object)(id_VALUE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUE = reader.ReadElementString();
                            paramsRead[2] = true;
                        }
                        else if (((!paramsRead[3] && ((object) (reader.LocalName) == (object)(id_DEFAULT))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.DEFAULT = reader.ReadElementString();
                            paramsRead[3] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                // With no CULTURE children this sets CULTURE to null.
                o.CULTURE = ((CULTURE[])(ShrinkArray(a_1, ca_1, typeof(CULTURE), true)));
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a STRING from at most one NAME and one VALUE child element, both text-only;
            /// attributes are ignored and a self-closing STRING leaves both unset.
            /// </summary>
            private STRING Read_STRING(XmlReader reader, bool isNullable, bool checkType) {
                STRING o;
                o = new STRING();
                bool[] paramsRead = new bool[2];
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_NAME))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.NAME = reader.ReadElementString();
                            paramsRead[0] = true;
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_VALUE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUE = reader.ReadElementString();
                            paramsRead[1] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a VALUENAME whose only accepted child is a single text TYPE element.
            /// </summary>
            private VALUENAME Read_VALUENAME(XmlReader reader, bool isNullable, bool checkType) {
                VALUENAME o;
                o = new VALUENAME();
                bool[] paramsRead = new bool[1];
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_TYPE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.TYPE = reader.ReadElementString();
                            paramsRead[0] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Reads a VALUEON from at most one TYPE and one VALUE text child; any other child or a
            /// repeated one throws.
            /// </summary>
            private VALUEON Read_VALUEON(XmlReader reader, bool isNullable, bool checkType) {
                VALUEON o;
                o = new VALUEON();
                bool[] paramsRead = new bool[2];
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_TYPE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.TYPE = reader.ReadElementString();
                            paramsRead[0] = true;
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_VALUE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUE = reader.ReadElementString();
                            paramsRead[1] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Same shape as Read_VALUEON, with TYPE and VALUE as text children.
            /// </summary>
            private VALUEOFF Read_VALUEOFF(XmlReader reader, bool isNullable, bool checkType) {
                VALUEOFF o;
                o = new VALUEOFF();
                bool[] paramsRead = new bool[2];
                while (reader.MoveToNextAttribute()) {
                }
                reader.MoveToElement();
                if (reader.IsEmptyElement) {
                    reader.Skip();
                    return o;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (((reader.NodeType != System.Xml.XmlNodeType.EndElement) && (reader.NodeType != System.Xml.XmlNodeType.None))) {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element)) {
                        if (((!paramsRead[0] && ((object) (reader.LocalName) == (object)(id_TYPE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.TYPE = reader.ReadElementString();
                            paramsRead[0] = true;
                        }
                        else if (((!paramsRead[1] && ((object) (reader.LocalName) == (object)(id_VALUE))) && ((object) (reader.NamespaceURI) == (object)(id_Item)))) {
                            o.VALUE = reader.ReadElementString();
                            paramsRead[1] = true;
                        }
                        else {
                            throw new Exception("Unknown node");
                        }
                    }
                    else {
                        throw new Exception("Unknown node");
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
                return o;
            }

            /// <summary>
            /// Maps PART TYPE text to the enum by exact, case-sensitive match, so "checkbox" or a
            /// value with surrounding spaces throws.
            /// </summary>
            private PARTTYPE Read_PARTTYPE(string s)
            {
                switch (s)
                {
                    case "CHECKBOX": { return PARTTYPE.CHECKBOX; }
                    case "DROPDOWNLIST": { return PARTTYPE.DROPDOWNLIST; }
                    case "EDITTEXT": { return PARTTYPE.EDITTEXT; }
                    case "NUMERIC": { return PARTTYPE.NUMERIC; }
                }
                throw new Exception("Invalid PART type");
            }

            /// <summary>
            /// Maps the CLASS element's text by exact, case-sensitive match; anything but the two
            /// listed values throws.
            /// </summary>
            private CLASS Read_CLASS(string s) {
                switch (s) {
                    case "MACHINE": { return CLASS.MACHINE; }
                    case "USER": { return CLASS.USER; }
                }
                throw new Exception("Invalid CLASS type");
            }

            /// <summary>
            /// NameTable.Add returns the instance already stored for an equal string, so after
            /// these calls each id_ field is the very object the reader returns for that name.
            /// </summary>
            private void InitIDs(XmlReader Reader)
            {
                id_EXENAME = Reader.NameTable.Add("EXENAME");
                id_POLICY = Reader.NameTable.Add("POLICY");
                id_PART = Reader.NameTable.Add("PART");
                id_CLASS = Reader.NameTable.Add("CLASS");
                id_Item = Reader.NameTable.Add("");
                id_EXPANDABLETEXT = Reader.NameTable.Add("EXPANDABLETEXT");
                id_STRINGS = Reader.NameTable.Add("STRINGS");
                id_VALUE = Reader.NameTable.Add("VALUE");
                id_EXPLAIN = Reader.NameTable.Add("EXPLAIN");
                id_VALUEOFF = Reader.NameTable.Add("VALUEOFF");
                id_DomainRoot = Reader.NameTable.Add("DomainRoot");
                id_PARTNAME = Reader.NameTable.Add("PARTNAME");
                id_REQUIRED = Reader.NameTable.Add("REQUIRED");
                id_CULTURE = Reader.NameTable.Add("CULTURE");
                id_KEYNAME = Reader.NameTable.Add("KEYNAME");
                id_CATEGORY = Reader.NameTable.Add("CATEGORY");
                id_VALUEON = Reader.NameTable.Add("VALUEON");
                id_STRING = Reader.NameTable.Add("STRING");
                id_MAXLEN = Reader.NameTable.Add("MAXLEN");
                id_ITEMLIST = Reader.NameTable.Add("ITEMLIST");
                id_DEFAULT = Reader.NameTable.Add("DEFAULT");
                id_TYPE = Reader.NameTable.Add("TYPE");
                id_VALUENAME = Reader.NameTable.Add("VALUENAME");
                id_WAVETYPE = Reader.NameTable.Add("WAVETYPE");
                id_POLICYNAME = Reader.NameTable.Add("POLICYNAME");
                id_ITEM = Reader.NameTable.Add("ITEM");
                id_ITEMNAME = Reader.NameTable.Add("ITEMNAME");
                id_DEFCHECKED = Reader.NameTable.Add("DEFCHECKED");
                id_MIN = Reader.NameTable.Add("MIN");
                id_MAX = Reader.NameTable.Add("MAX");
                id_NAME = Reader.NameTable.Add("NAME");
            }


			/// <summary>
			/// Returns an array that can hold an element at index: 32 slots on first use, the same
			/// array while there is room, else a copy at double length; for example index 32 in a
			/// 32-slot array gives a 64-slot array.
			/// </summary>
			private Array EnsureArrayIndex(Array a, int index, Type elementType)
			{
                if (a == null) return Array.CreateInstance(elementType, 32);
                else if (index < a.Length) return a;
				else
				{
					Array a2 = Array.CreateInstance(elementType, a.Length*2);
					// Only the first index elements are copied, which are the filled slots since
					// callers fill the array in order.
					Array.Copy( a, a2, index );

					return a2;
				}
			}

			/// <summary>
			/// Returns an array of exactly length elements, or null when nothing was ever allocated
			/// and isNullable is true, as at every call site here.
			/// </summary>
			private Array ShrinkArray(Array a, int length, Type elementType, bool isNullable)
			{
				if (a == null) 
				{
					if (isNullable) return null;
					else return Array.CreateInstance(elementType, 0);
				}

				// No copy is needed when the array is exactly full, for example 32 items in the
				// initial 32 slots.
				if (a.Length == length) return a;

				Array a2 = Array.CreateInstance(elementType, length);
				// Copies only the filled prefix into a new array of the exact count, for example 5
				// of 64 slots into a 5-element array.
				Array.Copy(a, a2, length);

				return a2;
			}
        }
}
