/*
 * Holds two GUID values as string constants, named for the language package and the editor
 * package.
 */
namespace Quavetia.Language
{
    static class GuidList
    {
        public const string guidQuavetiaLanguagePkgString = "73F407C9-0728-48BE-A1B5-C7ABEBC9F376";
        public const string guidQuavetiaEditorPkgString = "B2580312-0BE7-4148-A0A8-831B6314C8AD";
    }
}
