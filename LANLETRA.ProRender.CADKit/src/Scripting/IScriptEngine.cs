/*
 * Declares a script engine that stores and reads named values, runs expressions, records property
 * sets and method calls, and builds identifiers.
 */
namespace LANLETRA.ProRender.CADKit.Scripting
{
    public interface IScriptEngine
    {
        void SetValue(string name, object value);

        object GetValue(string name);

        object Execute(string expression);

        void RecordPropertySet(string target, string property, object value);

        void RecordMethodCall(string target, string method, params object[] args);

        void RecordCommentedMethodCall(string target, string method, string comment, params object[] args);

        /// <summary>
        /// PropertyDataModel and IndexedDataModel build their ResolvedIdentifier paths with these
        /// two methods.
        /// </summary>
        string JoinIdentifiers(string a, string b);

        string FormatIndexer(string identifier, object index);
    }
}
