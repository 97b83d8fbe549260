/*
 * Builds a render material from an XML node-graph template and keeps its inputs in step with
 * MaterialData. SetFromData has XmlParser read the template once. CreateMaterial then makes one
 * engine node per XML node in document order, wires their connections and retries those whose
 * target did not exist yet, and picks the surface and volume shaders. UpdateMaterial walks the
 * template's property list, turns each named MaterialData field into a value and sets it on the
 * mapped node input. _nodeMap, the lookup from XML node name to engine node, is shared by both
 * stages and by SetEnvironmentBrightness.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Engine.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Xml;

namespace LANLETRA.ProRender.Engine.Materials.Xml
{
    public class RprXmlMaterial : RprNodeMaterial
    {
        /// <summary>
        /// Value names with special handling in UpdateMaterial; EnvironmentBrightness is also
        /// looked up by SetEnvironmentBrightness.
        /// </summary>
        private const string BumpValue = "Bump";
        private const string EnvironmentBrightnessValue = "EnvironmentBrightness";

        /// <summary>
        /// Instancing is allowed only for non-emissive data: any EmissionWeight above zero makes
        /// this false.
        /// </summary>
        public override bool IsInstanceCompatible => Data.EmissionWeight <= 0f;

        /// <summary>
        /// Keyed by the XML node's name attribute, so a later node with the same name replaces the
        /// earlier entry. CreateNode fills it, and it is read when wiring connections and when
        /// applying properties.
        /// </summary>
        protected Dictionary<string, RprMaterialNode> _nodeMap = new Dictionary<string, RprMaterialNode>();
        /// <summary>
        /// Once set, CreateMaterial returns at once, so later data never rebuilds the graph and
        /// only UpdateMaterial runs again.
        /// </summary>
        private XmlInfo _xmlInfo;
        /// <summary>
        /// The node marked applyTo volume; it is attached only while Data.SssWeight is above zero.
        /// </summary>
        private RprShader _volumeShader;
        /// <summary>
        /// Kept so UpdateMaterial reapplies the last brightness after data changes; starts at 1.
        /// </summary>
        private float _environmentBrightness = 1f;

        public RprXmlMaterial(RprMaterialSystem system, RprImages images, RprValue uvSource = null) : base(system, images, uvSource)
        {

        }

        public RprXmlMaterial(RprMaterialSystem system, RprImages images, MaterialData data, RprValue uvSource = null) : this(system, images, uvSource)
        {
            SetFromData(data);
        }

        public void SetFromData(MaterialData data)
        {
            // Equal data skips both graph creation and the input refresh, so only data that
            // differs triggers an update.
            if (data.Equals(Data))
            {
                return;
            }

            Data = data;

            // CreateMaterial must run first: UpdateMaterial needs _xmlInfo and the filled
            // _nodeMap, and returns early without them.
            CreateMaterial();
            UpdateMaterial();
        }

        public override void SetEnvironmentBrightness(float brightness)
        {
            // Stored first so the next UpdateMaterial writes the same value. The block below
            // updates at once only the first property mapped to EnvironmentBrightness, without
            // recomputing any other input.
            _environmentBrightness = brightness;

            if (_xmlInfo != null && _xmlInfo.Properties != null && _xmlInfo.Properties.Count > 0)
            {
                var prop = _xmlInfo.Properties.FirstOrDefault(p => p.Value == EnvironmentBrightnessValue);

                if (prop != null)
                {
                    if (_nodeMap.TryGetValue(prop.Node, out RprMaterialNode node))
                    {
                        node.SetInput(prop.Param, new RprFloatValue(brightness));
                    }
                }
            }
        }

        public override void ApplyEmissiveMultiplier()
        {
            // Recomputes every property, which includes the emission colour scaled by the system's
            // emissive multiplier.
            UpdateMaterial();
        }

        /// <summary>
        /// Applies MaterialData to the graph. Each template property names a node, one of its
        /// inputs and a value source; the source is matched against known names and otherwise read
        /// from Data by name. Nothing happens until CreateMaterial has produced properties, and an
        /// input whose value stays null keeps what it had.
        /// </summary>
        private void UpdateMaterial()
        {
            if (_xmlInfo == null || _xmlInfo.Properties == null)
            {
                return;
            }

            // Set the diffuse image if we have it, otherwise set the values to 1 (so it doesn't contribute to the final material)
            if (Data.HasDiffuse)
            {
                DiffuseMultiplier.SetColor0(GetColor(Data.DiffuseColorImage, Data.DiffuseColor));
            }
            else
            {
                DiffuseMultiplier.SetColor0(RprFloatValue.One);
            }

            foreach (var property in _xmlInfo.Properties)
            {
                // Get the node we're going to set the input property on
                if (_nodeMap.TryGetValue(property.Node, out RprMaterialNode node))
                {
                    // Get the value we're going to set
                    RprValue value = null;

                    if (property.Value == "DiffuseColor")
                    {
                        // Reuses DiffuseMultiplier, whose colour was set just above from the
                        // diffuse image or colour, or to one.
                        value = DiffuseMultiplier;
                    }
                    else if (property.Value == "ReflectionColor")
                    {
                        value = GetColor(Data.ReflectionColorImage, Data.ReflectionColor);
                    }
                    else if (property.Value == "ReflectionAnisotropy")
                    {
                        value = GetColor(Data.ReflectionAnisotropyRotationImage, Data.ReflectionAnisotropy);
                    }
                    else if (property.Value == "ReflectionMetalness")
                    {
                        value = GetColor(Data.ReflectionMetalnessImage, Data.ReflectionMetalness);
                    }
                    else if (property.Value == "ReflectionRoughness")
                    {
                        // Roughness is clamped from below by the system minimum, so a roughness of
                        // 0 becomes System.MinRoughness.
                        value = GetColor(Data.ReflectionRoughnessImage, Math.Max(Data.ReflectionRoughness, System.MinRoughness));
                    }
                    else if (property.Value == "Transparency")
                    {
                        // The inversion flag is passed through to GetColor along with the image
                        // and the scalar.
                        value = GetColor(Data.TransparencyImage, Data.Transparency, Data.TransparencyIsInverted);
                    }
                    else if (property.Value == "ReflectionIsMetallic")
                    {
                        // The boolean flag becomes a four-component value of all ones or all
                        // zeros.
                        value = Data.ReflectionIsMetallic ? new RprFloatValue(1f, 1f, 1f, 1f) : new RprFloatValue(0f, 0f, 0f, 0f);
                    }
                    else if (property.Value == "EmissionColor")
                    {
                        // Note: The multiplier on the texture value should already have been applied when we've loaded the image
                        if (Data.EmissionColorIsDiffuse)
                        {
                            // Emission reuses the diffuse source, so it follows the diffuse image
                            // or colour set above.
                            value = DiffuseMultiplier;
                        }
                        else
                        {
                            value = new RprFloatValue(Data.EmissionColor);
                        }
                        
                        // Emission colour is scaled by intensity and the emissive multiplier after
                        // choosing its source. For example, colour (1, 0.5, 0) at intensity 2 gives
                        // (2, 1, 0).
                        value = Mul(value, new RprFloatValue(Data.EmissionIntensity * System.EmissiveMultiplier));
                    }
                    else if (property.Value == "EmissionWeight" && Data.HasTransparency)
                    {
                        // Reached only with transparency; otherwise EmissionWeight falls through
                        // to the generic Data lookup below. The weight is scaled by opacity
                        // (opacity 0.5 and weight 0.8 give 0.4) and then modulated by the
                        // transparency image with the inversion flag flipped.
                        float emissionWeight = Data.Opacity * Data.EmissionWeight;
                        value = GetModulatedColor(Data.TransparencyImage, emissionWeight, !Data.TransparencyIsInverted);
                    }
                    else if (property.Value == BumpValue)
                    {
                        // Pre3.10 code allowed VolumeShader which required DisplacementNode to be set to Normal, so set to null here to avoid leaving a vestigial DisplacementNode when switching materials.
                        SetDisplacementNode(null);
                        if (Data.HasBump && Data.BumpIsDisplacement && !Data.BumpIsNormal)
                        {
                            // True displacement: the bump image times its own multiplier drives
                            // the displacement node, and the bump input itself is cleared.
                            var bump = Mul(ImageTexture(Data.BumpImage), new RprFloatValue(Data.BumpImage.Multiplier));
                            SetDisplacementNode(bump);
                            value = new RprClearNodeValue();
                        }
                        else if (Data.HasBump)
                        {
                            // Otherwise the image feeds the bump input, with BumpIsNormal choosing
                            // how GetNormal treats it.
                            value = GetNormal(Data.BumpImage, Data.BumpIsNormal);
                        }
                        else
                        {
                            // With no bump the input is cleared rather than left holding an
                            // earlier image.
                            value = new RprClearNodeValue();
                        }
                    }
                    else if (property.Value == "RefractionRoughness")
                    {
                        value = GetRoughness(Data.RefractionRoughness);
                    }
                    else if (property.Value == "ReflectanceMultiplier")
                    {
                        value = new RprFloatValue(Data.ReflectanceMultiplier);
                    }
                    else if (property.Value == EnvironmentBrightnessValue)
                    {
                        value = new RprFloatValue(_environmentBrightness);
                    }
                    else
                    {
                        // Any other name is looked up in Data. A float is copied to all four
                        // components (0.3 gives 0.3, 0.3, 0.3, 0.3), a bool becomes all ones or
                        // all zeros, and a Color is used as is. Any other type leaves value null,
                        // so the input is untouched.
                        var pValue = Data[property.Value];

                        if (pValue is float)
                        {
                            var val = (float)pValue;
                            value = new RprFloatValue(val, val, val, val);
                        }
                        else if (pValue is Color)
                        {
                            var val = (Color)pValue;
                            value = new RprFloatValue(val);
                        }
                        else if (pValue is bool)
                        {
                            var val = (bool)pValue;
                            float fval = val ? 1.0f : 0.0f;
                            value = new RprFloatValue(fval, fval, fval, fval);
                        }
                    }

                    if (value != null)
                    {
                        node.SetInput(property.Param, value);
                    }
                }
            }
            // Re-evaluated on every update, so the volume shader is detached again when SssWeight
            // drops to zero.
            SetVolumeShader(Data.SssWeight > 0f ? _volumeShader : null);

            Changed();
        }

        /// <summary>
        /// Parses the template, preferring XmlTemplatePath over inline XmlData, and builds the node
        /// graph in two passes. The first creates the nodes in document order; the second resolves
        /// connections that refer to nodes defined later. Returns early when a template is already
        /// loaded or nothing could be parsed.
        /// </summary>
        private void CreateMaterial()
        {
            if (_xmlInfo != null)
            {
                return;
            }
            XmlParser parser = new XmlParser();

            if (!string.IsNullOrEmpty(Data.XmlTemplatePath))
            {
                // Load from file
                _xmlInfo = parser.ReadFile(Data.XmlTemplatePath);
            }
            else
            {
                // Load from XML
                _xmlInfo = parser.ReadXml(Data.XmlData);
            }

            // Null only when neither a template path nor inline XML was given; a file that fails
            // to load still yields an XmlInfo, with Material left null.
            if (_xmlInfo == null)
            {
                // Can't load file or XML so can't construct material
                return;
            }

            XmlMaterial mat = _xmlInfo.Material;
            List<ConnectionOptionInfo> deferredConnectionOptionList = new List<ConnectionOptionInfo>();

            // Create the nodes
            if (mat != null)
            {
                foreach (XmlMaterialNode n in mat.Nodes)
                {
                    // Non-null only for nodes created as shaders. If several nodes are marked
                    // surface, or volume, the last one assigned wins.
                    RprShader rs = CreateNode(deferredConnectionOptionList, mat.Name, n);

                    if (rs != null)
                    {
                        if (n.IsSurfaceShader)
                        {
                            SurfaceShader = rs;
                        }
                        else if (n.IsVolumeShader)
                        {
                            _volumeShader = rs;
                        }
                    }
                }
            }

            // Connect the nodes
            if (SurfaceShader != null)
            {
                // Second pass: every node now exists in _nodeMap, so references to nodes defined
                // later can resolve. This pass and the shape reattachment are skipped when no
                // surface shader was created.
                foreach (ConnectionOptionInfo nextDeferredConnectionOption in deferredConnectionOptionList)
                {
                    // Try common node set first
                    bool connected = nextDeferredConnectionOption.SetOptionOnShader(_nodeMap);

                    // Special resource processing to handle special cases like Sky_Lightbox.xml
                    if (!connected)
                    {
                        // Fallback when the referenced name is not in _nodeMap. If the XML
                        // declares that node as INPUT_TEXTURE, its first option's value is loaded
                        // as a cached image with repeat wrapping and set directly on the input.
                        XmlMaterialNode materialNode = mat.Nodes.Find(n => n.Name == nextDeferredConnectionOption.ReferencedNodeName.NodeName);

                        if (materialNode != null && materialNode.NodeType == "INPUT_TEXTURE")
                        {
                            XmlMaterialNodeOption option = materialNode.Options[0];
                            var image = Images.GetCachedImage(option.Value, ImageWrapType.REPEAT);

                            if (image != null)
                            {
                                connected = true;
                                nextDeferredConnectionOption.SetOptionOnShader(new RprImageValue(image));
                            }
                        }
                    }

                    // Log that connection was unable to be made
                    if (!connected)
                    {
                        Log.Warning($"Failed to set deferred connection to {nextDeferredConnectionOption.ReferencedNodeName.NodeName}");
                    }
                }

                // Reattach shapes to maintain backwards compatibility with Uber material which existed before nodes
                foreach (var shape in _attachedShapes)
                {
                    AttachToShape(shape);
                }
            }
        }

        /// <summary>
        /// Creates one engine node, registers it in _nodeMap under its XML name before applying its
        /// options, and returns it only if it is a shader. An unrecognised node_type returns null
        /// without registering the node or reading its options, so references to that name end up
        /// deferred.
        /// </summary>
        private RprShader CreateNode(List<ConnectionOptionInfo> deferredConnectionOptionList, string materialName, XmlMaterialNode xmlNode)
        {
            if (!Enum.TryParse(xmlNode.NodeType, out MaterialNodeType type))
            {
                return null;
            }
            
            RprMaterialNode node;

            if (type == MaterialNodeType.BLEND)
            {
                // Blend nodes are built through BlendShader with no inputs; their inputs come from
                // the options below.
                node = BlendShader(null, null, null);
            }
            else
            {
                // Root shaders, those with applyTo surface or volume, are created as shaders;
                // every other node is created as a plain node.
                node = xmlNode.IsRootShader ? CreateShader(type) : CreateNode(type);
            }

            _nodeMap[xmlNode.Name] = node;

            // Set any options (this may involve making deferred node connections)
            foreach (var o in xmlNode.Options)
            {
                SetOption(deferredConnectionOptionList, node, materialName, o, (uint)type);
            }

            if (!(node is RprShader))
            {
                return null;
            }

            return node as RprShader;
        }
        /// <summary>
        /// Maps the XML type "FLOAT" to "FLOAT1" so it parses as XmlOptionType.FLOAT1; any other
        /// string, including null, is returned unchanged.
        /// </summary>
        private string GetOptionType(string type)
        {
            switch (type)
            {
                case "FLOAT":
                    return "FLOAT1";
            }
            return type;
        }

        /// <summary>
        /// Turns one XML option into a node input according to its type attribute. The node type
        /// arrives as a uint and is cast back for SetColor. A connection whose target is not yet in
        /// _nodeMap goes onto the deferred list for the second pass in CreateMaterial.
        /// </summary>
        private void SetOption(List<ConnectionOptionInfo> deferredConnectionOptionList, RprMaterialNode node, string materialName, XmlMaterialNodeOption option, uint nodeType)
        {
            
            // Gamma options are dropped before their type is read.
            if (option.Name == "gamma")
                return;

            XmlOptionType optType;

            // Enum.TryParse is case-sensitive here; ReadMaterial upper-cases types, and a missing
            // type (null) fails to parse and is logged.
            if (Enum.TryParse(GetOptionType(option.Type), out optType))
            {
                string value = option.Value;

                switch (optType)
                {
                    case XmlOptionType.IMAGE:
                    case XmlOptionType.FILE_PATH:
                        // Images are handled separately
                        break;
                    case XmlOptionType.SHADER:
                    case XmlOptionType.CONNECTION:
                        // Immediate connections use option.Name as written; the NORMAL_MAP and
                        // FRESNEL renames in ConnectionOptionInfo apply only when a connection is
                        // deferred.
                        XMLMaterialNodeOptionValue connectionValue = new XMLMaterialNodeOptionValue(value, option.Parameter);

                        // Try shader set first
                        if (!ConnectionOptionInfo.SetNodeInput(_nodeMap, node, option.Name, connectionValue))
                        {
                            // Otherwise store for processing later
                            deferredConnectionOptionList.Add(new ConnectionOptionInfo(node, option.Name, connectionValue));
                        }
                        break;
                    case XmlOptionType.COLOR:
                        XMLMaterialColorOptionValue colourValue = new XMLMaterialColorOptionValue(value);
                        // A colour option without a value attribute is skipped, leaving the node's
                        // existing input.
                        if (colourValue.Color.HasValue)
                        {
                            Color col = colourValue.Color.Value;
                            SetColor((MaterialNodeType)nodeType, col, node, paramName: option.Name);
                        }
                        break;
                    case XmlOptionType.FLOAT1:
                        XMLMaterialFloat1OptionValue float1Value = new XMLMaterialFloat1OptionValue(value);
                        // A single float fills only the first component and the other three are
                        // set to 1, so 0.25 gives (0.25, 1, 1, 1).
                        node.SetInput(option.Name, new RprFloatValue(float1Value.Value, 1f, 1f, 1f));
                        break;
                    case XmlOptionType.FLOAT4:
                        XMLMaterialFloat4OptionValue float4Value = new XMLMaterialFloat4OptionValue(value);
                        // FLOAT4 with no value attribute is skipped; XMLMaterialFloat4OptionValue
                        // expands shorter lists to four components.
                        if (float4Value.hasValue())
                        {
                            node.SetInput(option.Name, new RprFloatValue(float4Value.Value[0], float4Value.Value[1], float4Value.Value[2], float4Value.Value[3]));
                        }
                        break;
                    case XmlOptionType.UINT:
                        XMLMaterialUintOptionValue uintValue = new XMLMaterialUintOptionValue(value);
                        node.SetInput(option.Name, new RprUintValue(uintValue.Value));
                        break;
                }
            }
            else
            {
                Log.Warning($"ProRender shader - invalid Option type: {option.Type}");
            }
        }

        #region Common methods

        /// <summary>
        /// Writes the colour to the named input with alpha always 1, scaling the colour first when
        /// multiplier differs from 1.
        /// </summary>
        private RprMaterialNode SetColor(MaterialNodeType type, Color color, RprMaterialNode node, float multiplier = 1f, string paramName = "color")
        {
            if (multiplier != 1f)
                color *= multiplier;
            node.SetInput(paramName, new RprFloatValue(color.r, color.g, color.b, 1f));
            return node;
        }

        #endregion
    }
}
