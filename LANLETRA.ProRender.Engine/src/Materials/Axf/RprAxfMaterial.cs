/*
 * Builds a ProRender material from an AxF file: AxfConverter converts it, the resulting images are
 * registered, and the generated XML node graph is loaded through the base class. SetFromData sets
 * the material kind from the nodes that graph contains. Both light-0 inputs mean car paint;
 * anything else is SVBRDF. The light, camera and UV setters write scalar or four-component values
 * into named nodes of _nodeMap. The light and camera setters do nothing unless the material is car
 * paint.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Materials.Xml;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Materials.Axf
{
    public class RprAxfMaterial : RprXmlMaterial
    {
        public MaterialType Type { get; private set; }
        public int LightsCount { get; private set; }

        public string Xml { get; private set; }

        public RprAxfMaterial(RprMaterialSystem system, RprImages images, MaterialData data, RprValue uvSource = null) : base(system, images, uvSource)
        {
            // Set before conversion because this value is passed to the converter as the number of
            // lights to generate.
            LightsCount = 8;
            
            string xmlData;
            AxfConverter.ConvertFile(data.FilePath, LightsCount, out xmlData, out Image[] axfImages);

            CreateImages(images, axfImages);
            SetupMaterial(data, xmlData);
        }

        /// <summary>
        /// Takes XML from an earlier conversion and creates no images.
        /// </summary>
        public RprAxfMaterial(RprMaterialSystem system, RprImages images, string xmlData, MaterialData data, RprValue uvSource = null) : base(system, images, uvSource)
        {
            LightsCount = 8;

            SetupMaterial(data, xmlData);
        }

        private void SetupMaterial(MaterialData data, string xmlData)
        {
            Xml = xmlData;

            data.XmlData = xmlData;
            // Must run before the light loop: it sets Type, and for SVBRDF resets LightsCount to
            // 0, so the loop below does nothing and SetLightIntensity returns early.
            SetFromData(data);

            // Only light 0 starts lit at full intensity; lights 1 to LightsCount - 1 start at 0.
            SetLightIntensity(0, 1.0f);
            for (int i = 1; i < LightsCount; i++)
            {
                SetLightIntensity(i, 0.0f);
            }

            SetPropertyValue("Diffuse_Intensity", 2);
            SetPropertyValue("Specular_Intensity", 3);

            // SetPropertyValue skips names with no matching node, so these calls have no effect on
            // graphs that lack them.
            SetPropertyValue("ClearCoat_Reflection_Material", 0.0001f, "roughness");
        }

        public void SetFromData(MaterialData data)
        {
            base.SetFromData(data);

            // Car paint is recognised by both light-0 nodes being present in the graph built by
            // the base call.
            if (_nodeMap.ContainsKey("Light_Position_Input_0") && _nodeMap.ContainsKey("Light_Intensity_Input_0"))
            {
                Type = MaterialType.Carpaint;
            }
            else
            {
                Type = MaterialType.Svbrdf;
                LightsCount = 0;
            }

            if (data.UseSampleSize)
            {
                // Sample size becomes a tiling factor through its reciprocal, e.g. SizeU 2 gives a
                // U scale of 0.5.
                SetUvScale(1.0f / data.SizeU, 1.0f / data.SizeV);
            }
            else
            {
                SetUvScale(data.ScaleU, data.ScaleV);
            }

            if (data.EnableFlakes)
            {
                // Intensity is scaled by 20, so 0.5 becomes 10.
                SetPropertyValue("Flakes_Intensity_Input", 20.0f * data.FlakesIntensity, "color0");
            }
            else
            {
                SetPropertyValue("Flakes_Intensity_Input", 0.0f, "color0");
            }

            SetPropertyValue("Normal_Strength_Input", data.BumpStrength, "color0");
        }

        public void SetLightIntensity(int lightIndex, float intensity)
        {
            if (Type != MaterialType.Carpaint)
                return;

            string nodeId = "Light_Intensity_Input_" + lightIndex;
            // Requires a node for this index in _nodeMap.
            _nodeMap.TryGetValue(nodeId, out RprMaterialNode node);

            // Both inputs receive the same scalar.
            node.SetInput("color0", new RprFloatValue(intensity));
            node.SetInput("color1", new RprFloatValue(intensity));
        }

        public void SetLightPosition(int lightIndex, Vector3 position)
        {
            if (Type != MaterialType.Carpaint)
                return;

            string nodeId = "Light_Position_Input_" + lightIndex;
            _nodeMap.TryGetValue(nodeId, out RprMaterialNode node);

            // Written as a point with w = 1.
            node.SetInput("color0", new RprFloatValue(position.X, position.Y, position.Z, 1.0f));
        }

        public void SetUvScale(float scaleU, float scaleV)
        {
            string nodeId = "UV_Input";
            _nodeMap.TryGetValue(nodeId, out RprMaterialNode node);

            node.SetInput("color0", new RprFloatValue(scaleU, scaleV, 1.0f, 1.0f));
        }

        public void SetCameraPosition(Vector3 position)
        {
            if (Type != MaterialType.Carpaint)
                return;

            string nodeId = "Camera_Input";
            _nodeMap.TryGetValue(nodeId, out RprMaterialNode node);

            node.SetInput("color0", new RprFloatValue(position.X, position.Y, position.Z, 1.0f));
        }

        public void SetPropertyValue(string propertyName, float value, string input = "color0")
        {
            if (_nodeMap.TryGetValue(propertyName, out RprMaterialNode node))
            {
                node.SetInput(input, new RprFloatValue(value));
            }
        }

        private void CreateImages(RprImages images, Image[] axfImages)
        {
            foreach (Image axfImage in axfImages)
            {
                Image image = axfImage;

                // Null-named entries are skipped, including the empty slot the converter's flakes
                // split leaves behind.
                if (image.name != null)
                {
                    var imageData = new ImageData();

                    imageData.Id = image.name;

                    imageData.Width = (uint)image.info.width;
                    imageData.Height = (uint)image.info.height;
                    imageData.Channels = (uint)image.info.channelCount;

                    if (image.dataLdr != null)
                        imageData.ImageLdr = image.dataLdr;
                    else if (image.data != null)
                        imageData.ImageHdr = image.data;

                    ImageWrapType wrapType = ImageWrapType.REPEAT;
                    // BRDFcolors tables are inverted and clamped at the edges; all other images,
                    // flakes included, repeat.
                    if (image.name.Contains("BRDFcolors"))
                    {
                        imageData.Invert = true;
                        wrapType = ImageWrapType.CLAMP_TO_EDGE;
                    }
                    else if (image.name.Contains("BTFflakes"))
                    {
                        wrapType = ImageWrapType.REPEAT;
                    }

                    images.GetImage(imageData, wrapType, false);
                }
            }
        }
    }
}
