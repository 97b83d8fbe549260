/*
 * Wraps one string value in NodeName, taking an override when given and a default otherwise.
 */
namespace LANLETRA.ProRender.Engine.Materials.Xml
{
    public class XMLMaterialNodeOptionValue
    {
        public string NodeName { get; set; }

        public XMLMaterialNodeOptionValue(string stringValue)
        {
            NodeName = stringValue;
        }

        /// <summary>
        /// Only a null override falls back to defaultValue: ("a", null) gives "a", while ("a", "b")
        /// gives "b".
        /// </summary>
        public XMLMaterialNodeOptionValue(string defaultValue, string overrideValue) :
            this(overrideValue != null ? overrideValue : defaultValue)
        { }
    }
}
