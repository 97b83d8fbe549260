/*
 * Kinds of options; FILE_PATH marks a reference to an external resource.
 */
namespace LANLETRA.ProRender.Engine.Materials.Xml
{
    public enum XmlOptionType
    {
        FLOAT1,     
        FLOAT4,     
        IMAGE,      
        FILE_PATH,  // path to extarnal resource
        SHADER,     
        CONNECTION,
        UINT,       
        COLOR,      
    }
}
