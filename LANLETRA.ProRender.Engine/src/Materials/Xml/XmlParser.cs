/*
 * Parses material XML templates into plain data objects and turns option strings into typed values
 * for RprXmlMaterial. XmlParser reads a material root element into an XmlMaterial of nodes and
 * options. It takes the property list either from a sibling "_properties.xml" file or from a
 * properties element inside inline XML. The option value classes convert strings for node inputs:
 * colours, one or four floats and unsigned integers. ConnectionOptionInfo records a node input
 * that should point at another node by name, so the link can be made once that node exists.
 */
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace LANLETRA.ProRender.Engine.Materials.Xml
{

    /// <summary>
    /// One pending link from an input of _node to the node named in ReferencedNodeName.
    /// RprXmlMaterial creates it when the target is not yet in its node map and replays it after
    /// all nodes are built.
    /// </summary>
    public class ConnectionOptionInfo
    {
        private RprMaterialNode _node;
        private string _optionName;

        public XMLMaterialNodeOptionValue ReferencedNodeName { get; private set; }

        /// <summary>
        /// The input name is changed for the two node types below; every other name is kept as
        /// given.
        /// </summary>
        public ConnectionOptionInfo(RprMaterialNode node, string optionName, XMLMaterialNodeOptionValue referencedNodeName)
        {
            _node = node;

            // Work-around deserialising data incorrectly. Setting 'data' fails but 'color' succeeds. Applies to normal map only.
            if (node.Type == Core.Rpr.MaterialNodeType.NORMAL_MAP && optionName == "data")
            {
                _optionName = "color";
            }
            // Work-around for shaders no longer having correct property types.
            else if (node.Type == Core.Rpr.MaterialNodeType.FRESNEL && optionName == "n")
            {
                _optionName = "normal";
            }
            else
            {
                _optionName = optionName;
            }

            ReferencedNodeName = referencedNodeName;

        }

        /// <summary>
        /// Used by the INPUT_TEXTURE fallback to set an image value on the same input instead of a
        /// node link.
        /// </summary>
        public void SetOptionOnShader(RprValue value)
        {
            _node.SetInput(_optionName, value);
        }

        /// <summary>
        /// Returns false, leaving the input untouched, when the referenced name is still not in the
        /// map.
        /// </summary>
        public bool SetOptionOnShader(Dictionary<string, RprMaterialNode> nodes)
        {
            return SetNodeInput(nodes, _node, _optionName, ReferencedNodeName);
        }
        /// <summary>
        /// Shared by the immediate and deferred paths: wraps the named node in an RprNodeValue and
        /// sets it on optionName. Returns false, having set nothing, when the name is not found.
        /// </summary>
        public static bool SetNodeInput(Dictionary<string, RprMaterialNode> nodes, RprMaterialNode shader, string optionName, XMLMaterialNodeOptionValue referencedNode)
        {
            if (nodes.TryGetValue(referencedNode.NodeName, out var node))
            {
                shader.SetInput(optionName, new RprNodeValue(node));
                return true;
            }

            return false;
        }
    }

    #region Option value classes

    /// <summary>
    /// Parses a colour from components separated by ';' or ','; a null string leaves Color null.
    /// </summary>
    public class XMLMaterialColorOptionValue
    {
        public static char[] VALUE_SEPARATORS = { ';', ',' };

        public XMLMaterialColorOptionValue(string stringValue)
        {
            if (stringValue == null)
            {
                this.Color = null;
                return;
            }

            string[] rgbaStrVals = stringValue.Split(VALUE_SEPARATORS);

            // A single '.' anywhere switches every component to invariant-culture double parsing,
            // so "1,0.5,0" gives 1, 0.5 and 0. Without one, "255;128;0" is parsed as integers with
            // int.Parse under the current culture. The resulting array goes to the matching Color
            // constructor, and unparsable text throws FormatException.
            if (stringValue.Contains("."))
            {
                double[] rgba = new double[rgbaStrVals.Length];
                for (int i = 0; i < rgba.Length; i++)
                {
                    rgba[i] = double.Parse(rgbaStrVals[i], System.Globalization.CultureInfo.InvariantCulture);
                }
                this.Color = new Framework.Maths.Color(rgba);
            }
            else
            {
                int[] rgba = new int[rgbaStrVals.Length];
                for (int i = 0; i < rgba.Length; i++)
                {
                    rgba[i] = int.Parse(rgbaStrVals[i]);
                }
                this.Color = new Framework.Maths.Color(rgba);
            }
        }

        /// <summary>
        /// The override string wins whenever it is non-null, even when empty.
        /// </summary>
        public XMLMaterialColorOptionValue(string defaultValue, string overrideValue) : this(overrideValue != null ? overrideValue : defaultValue) { }

        // Properties
        public Framework.Maths.Color? Color { get; set; }
    }

    public class XMLMaterialFloat1OptionValue
    {
        /// <summary>
        /// Parsed with the invariant culture; a null or non-numeric string makes float.Parse throw.
        /// </summary>
        public XMLMaterialFloat1OptionValue(string stringValue)
        {
            this.Value = float.Parse(stringValue, System.Globalization.CultureInfo.InvariantCulture);
        }

        public XMLMaterialFloat1OptionValue(string defaultValue, string overrideValue) : this(overrideValue != null ? overrideValue : defaultValue) { }

        // Properties
        public float Value { get; set; }
    }

    public class XMLMaterialFloat4OptionValue
    {
        /// <summary>
        /// Expands a string of one, three or four values to four floats; null leaves Value null.
        /// </summary>
        public XMLMaterialFloat4OptionValue(string stringValue)
        {
            if (stringValue == null)
            {
                this.Value = null; // value not set, leave to default
                return;
            }

            string[] floatStrVals = stringValue.Split(new char[] { ';', ',' });
            this.Value = new float[4];

            for (int i = 0; i < floatStrVals.Length; i++)
            {
                this.Value[i] = float.Parse(floatStrVals[i], System.Globalization.CultureInfo.InvariantCulture);
            }

            // One value fills the first three components and the fourth is set to 1, so "0.5"
            // gives (0.5, 0.5, 0.5, 1). Three values keep their order and also get 1 as the
            // fourth, so "1,0,0" gives (1, 0, 0, 1).
            if (floatStrVals.Length == 1)
            {
                // Single value only specified
                // Set others to this value
                this.Value[2] = this.Value[1] = this.Value[0];
                // Set 4th float1 to 1.0
                this.Value[3] = 1f;
            }
            else if (floatStrVals.Length == 3)
            {
                // RGB value specified,
                this.Value[3] = 1f; // 4th float1 defaults to 1.0
            }
            else if (floatStrVals.Length < 4)
            {
                // Reached only with exactly two values, which are rejected; four values are used
                // as written.
                throw new Exception("Insufficient values specified for Float4 Option - " + stringValue);
            }
        }

        public XMLMaterialFloat4OptionValue(string defaultValue, string overrideValue) : this(overrideValue != null ? overrideValue : defaultValue) { }

        // Properties
        public float[] Value { get; set; }

        /// <summary>
        /// False only when the source string was null; SetOption then skips the input.
        /// </summary>
        public bool hasValue()
        {
            return this.Value != null;
        }
    }

    public class XMLMaterialUintOptionValue
    {
        public XMLMaterialUintOptionValue(string stringValue)
        {
            // Parsed with the current culture; negative or non-numeric text throws.
            this.Value = uint.Parse(stringValue);
        }

        public XMLMaterialUintOptionValue(string defaultValue, string overrideValue) : this(overrideValue != null ? overrideValue : defaultValue) { }

        // Properties
        public uint Value { get; set; }
    }

    #endregion

    /// <summary>
    /// Reads templates into XmlInfo. A document that fails to load is logged rather than thrown,
    /// and the matching part of XmlInfo stays null.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// Returns null only for an empty path; otherwise it returns an XmlInfo even when the file
        /// cannot be loaded. Properties come from a sibling file, so "mats/Glass.xml" pairs with
        /// "mats/Glass_properties.xml". A missing sibling leaves Properties null, and
        /// RprXmlMaterial then applies no properties.
        /// </summary>
        public XmlInfo ReadFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            XmlInfo info = new XmlInfo();
            ReadMaterialFile(info, path);
            string propPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_properties.xml");
            ReadPropertiesFile(info, propPath);

            return info;
        }

        /// <summary>
        /// Inline XML carries both parts in one document, with the properties nested inside the
        /// material element.
        /// </summary>
        public XmlInfo ReadXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            XmlInfo info = new XmlInfo();
            ReadMaterialXml(info, xml);
            return info;
        }

        private void ReadMaterialFile(XmlInfo info, string path)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            doc.XmlResolver = null;
            XmlNode materialNode;
            try
            {
                doc.Load(path);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to load material XML file: {path}", ex);
                return;
            }

            // The root element must be named material; any other root leaves Material null.
            materialNode = doc.SelectSingleNode("material");
            if (materialNode != null)
            {
                info.Material = ReadMaterial(materialNode);
            }
        }

        private void ReadMaterialXml(XmlInfo info, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNode materialNode, propertiesNode;
            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to load material XML: {xml}", ex);
                return;
            }

            materialNode = doc.SelectSingleNode("material");
            if (materialNode != null)
            {
                info.Material = ReadMaterial(materialNode);
            }

            // Looked up as a child of the material element, so properties are read only when a
            // material element exists.
            propertiesNode = materialNode?.SelectSingleNode("properties");
            if (propertiesNode != null)
            {
                info.Properties = ReadProperties(propertiesNode);
            }
        }

        private void ReadPropertiesFile(XmlInfo info, string path)
        {
            // A missing properties file is not an error; Properties simply stays null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNode propertiesNode;

            try
            {
                doc.Load(path);
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to load material properties XML file: {path}", ex);
                return;
            }

            propertiesNode = doc.SelectSingleNode("properties");
            if (propertiesNode != null)
            {
                info.Properties = ReadProperties(propertiesNode);
            }
        }

        /// <summary>
        /// Every child node of the properties element, comments included, becomes one XmlProperty;
        /// a missing attribute gives null.
        /// </summary>
        private List<XmlProperty> ReadProperties(XmlNode propertiesNode)
        {
            List<XmlProperty> properties = new List<XmlProperty>();

            foreach (XmlNode p in propertiesNode.ChildNodes)
            {
                properties.Add(new XmlProperty
                {
                    Node = p.Attributes?["node"]?.Value,
                    Param = p.Attributes?["param"]?.Value,
                    Value = p.Attributes?["value"]?.Value
                });
            }

            return properties;
        }

        /// <summary>
        /// Returns defaultValue when the attribute is missing, empty or unparsable; parsing uses
        /// the current culture.
        /// </summary>
        private float ReadFloat(XmlNode node, string attributeName, float defaultValue = 1.0f)
        {
            float result = defaultValue;
            string sValue = node.Attributes?[attributeName]?.Value;
            if (!string.IsNullOrEmpty(sValue))
            {
                if (!float.TryParse(sValue, out result))
                {
                    result = defaultValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an XmlMaterial from each node element in document order, the order in which
        /// CreateMaterial later creates engine nodes.
        /// </summary>
        private XmlMaterial ReadMaterial(XmlNode materialXml)
        {
            XmlMaterial result = null;

            if (materialXml != null)
            {
                result = new XmlMaterial();

                result.Name = materialXml.Attributes?["name"]?.Value;

                var nodes = materialXml.SelectNodes("node");

                if (nodes != null && nodes.Count > 0)
                {
                    bool surfaceShaderFound = false;

                    foreach (XmlNode xmlNode in nodes)
                    {
                        XmlMaterialNode materialNode = new XmlMaterialNode();

                        materialNode.Name = xmlNode.Attributes?["name"]?.Value;
                        materialNode.NodeType = xmlNode.Attributes?["node_type"]?.Value;

                        // Support pre 2.8 XML format
                        if (materialNode.NodeType == null)
                        {
                            materialNode.NodeType = xmlNode.Attributes?["type"]?.Value;
                        }

                        // applyTo is lower-cased first, so "Surface" and "SURFACE" both mark a
                        // surface shader.
                        string applyTo = xmlNode.Attributes?["applyTo"]?.Value?.ToLower();
                        materialNode.IsSurfaceShader = applyTo == "surface";
                        materialNode.IsVolumeShader = applyTo == "volume";

                        if (materialNode.IsSurfaceShader)
                        {
                            surfaceShaderFound = true;
                        }

                        // If none are specified as surface shader, use the one with the same name as the material
                        if (!surfaceShaderFound)
                        {
                            if (materialNode?.Name == result.Name)
                            {
                                materialNode.IsSurfaceShader = true;
                            }
                        }

                        var optionNodes = xmlNode.ChildNodes;

                        if (optionNodes.Count > 0)
                        {
                            foreach (XmlNode optionNode in optionNodes)
                            {
                                // Comment children are skipped; other children become options
                                // named after their element.
                                if (!optionNode.Name.Equals("#comment"))
                                {
                                    XmlMaterialNodeOption option = new XmlMaterialNodeOption();

                                    option.Name = optionNode.Name;

                                    string nameAttributeValue = optionNode.Attributes?["name"]?.Value;

                                    // A param element with a name attribute is stored under that
                                    // name, so both the named element and the param form set the
                                    // same input.
                                    if (option.Name.Equals("param") && nameAttributeValue != null)
                                    {
                                        option.Name = nameAttributeValue;
                                    }

                                    // Upper-cased so "float" and "FLOAT" reach the same
                                    // XmlOptionType.
                                    option.Type = optionNode.Attributes?["type"]?.Value?.ToUpper();
                                    option.Parameter = optionNode.Attributes?["property"]?.Value;
                                    if (option.Type == "FILE_PATH")
                                    {
                                        // Only FILE_PATH options read searchsw and textureType;
                                        // every other option keeps both flags false.
                                        option.SearchSw = optionNode.Attributes?["searchsw"]?.Value == "true";

                                        option.IsBump = optionNode.Attributes?["textureType"]?.Value == "bump";
                                    }
                                    option.Value = optionNode.Attributes?["value"]?.Value;
                                    option.Multiplier = optionNode.Attributes?["multiplier"]?.Value;
                                    option.Node = optionNode.Attributes?["shader"]?.Value;

                                    materialNode.Options.Add(option);
                                }
                            }
                        }

                        result.Nodes.Add(materialNode);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Result of parsing; either property can be null when its part was absent or failed to load.
    /// </summary>
    public class XmlInfo
    {
        public XmlMaterial Material { get; set; }
        public List<XmlProperty> Properties { get; set; }
    }

    public class XmlMaterial
    {
        public string Name { get; set; }
        public List<XmlMaterialNode> Nodes { get; set; }

        public XmlMaterial()
        {
            Nodes = new List<XmlMaterialNode>();
        }
    }

    public class XmlMaterialNode
    {
        public string Name { get; set; }
        public string NodeType { get; set; }
        public bool IsSurfaceShader { get; set; }
        public bool IsVolumeShader { get; set; }
        /// <summary>
        /// CreateNode uses this to decide between CreateShader and a plain node.
        /// </summary>
        public bool IsRootShader => IsSurfaceShader || IsVolumeShader;
        public List<XmlMaterialNodeOption> Options { get; set; }

        public XmlMaterialNode()
        {
            Options = new List<XmlMaterialNodeOption>();
        }
    }

    /// <summary>
    /// Value holds the raw string, typed later by the option value classes according to Type;
    /// Parameter is passed with Value when a connection option is built.
    /// </summary>
    public class XmlMaterialNodeOption
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Parameter { get; set; }
        public string Value { get; set; }
        public string Multiplier { get; set; }
        public string Node { get; set; }
        public bool SearchSw { get; set; }
        public bool IsBump { get; set; }
    }

    public class XmlParameter
    {
        public string Name { get; set; }
        public TextValueType Type { get; set; }
        public string Value { get; set; }

        public XmlParameter()
        {

        }
        
        public XmlParameter(string name, TextValueType type, string value)
        {
            Name = name;
            Type = type;
            Value = value;
        }
    }

    /// <summary>
    /// One template property mapping. Node is looked up in RprXmlMaterial's node map, Param names
    /// the input set on that node, and Value names either a specially handled source or a
    /// MaterialData key.
    /// </summary>
    public class XmlProperty
    {
        public string Node { get; set; }
        public string Param { get; set; }
        public string Value { get; set; }

        public XmlProperty()
        {

        }
        public XmlProperty(string node, string param, string value)
        {
            Node = node;
            Param = param;
            Value = value;
        }
    }
}
