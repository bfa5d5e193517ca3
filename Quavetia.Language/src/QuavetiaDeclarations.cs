/*
 * Holds completion entries read from XML nodes, each with a name, a description and a glyph name,
 * and serves them to the editor's completion list and quick info. AddMembers loads and sorts the
 * entries, and GetBestMatch depends on that sorted order. GetBestMatch and OnCommit both work only
 * on the text after the last dot and put the dotted prefix back on commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;

namespace Quavetia.Language {
    /// <summary>
    /// This class is for providing a list of "suggestions" and "quick info" in coding windows
    /// </summary>
    public class QuavetiaDeclarations : Declarations {
        private class Member : IComparable
		{
			public string Name;
			public string Description;
			public string Glyph;
			public void FromXml(XPathNavigator nav) {
				Name = nav.GetAttribute("name", "");
				Description = nav.GetAttribute("description", "");
				Glyph = nav.GetAttribute("glyph", "");
			}
            #region IComparable Members
            /// <summary>
            /// Any object that is not a Member compares as equal, and names are compared with the
            /// culture-sensitive string CompareTo.
            /// </summary>
            public int CompareTo(Object obj) {
				Member m = obj as Member;
                if (m != null)
                    return Name.CompareTo(m.Name);
                else
                    return 0;
            }
            #endregion

		}

		private QuavetiaLanguageService langSvc;
        private List<Member> members = new List<Member>();

        #region Constructors
        public QuavetiaDeclarations(QuavetiaLanguageService langSvc) {
            this.langSvc = langSvc;
        }
        #endregion

		/// <summary>
		/// Does not sort, so members added only through this method are not in the order
		/// GetBestMatch expects.
		/// </summary>
		public string AddMember(XPathNavigator nav) {
			Member m = new Member();
			m.FromXml(nav);
			members.Add(m);
			return QuavetiaScope.ResultOk;
		}

		public string AddMembers(XPathNodeIterator iter) {
			while(iter.MoveNext()) {
				AddMember(iter.Current);
			}
			members.Sort();
			// Returns ResultOk when the iterator selected any node, and an empty string when it
			// selected none.
			return iter.Count > 0 ? QuavetiaScope.ResultOk : "";
		}

        #region Override methods from class Declarations

        /// <summary>
        /// Example: members Add, Alpha, Also and value "x.al". The value becomes "al". Add matches
        /// one character, so index is 0. Alpha matches two, so index is 1, and the scan stops at
        /// the full length. uniqueMatch is false because Alpha and Also both start with "al".
        /// </summary>
        public override void GetBestMatch(string value, out int index, out bool uniqueMatch) {
            int iMatchLen = 0;
            index = -1;
            uniqueMatch = false;
            // IntelliSense is looking for the significant part of the name, presuming the prefix
            // that is delimited by a '.' has already been resolved.
            int dot = value.LastIndexOf('.');
            if (dot >= 0)
                value = value.Substring(dot + 1);
            for (int i = 0; i < members.Count; ++i) {
                string name = members[i].Name;
                // In sorted order, once a name loses the prefix matched so far, no later name can
                // match longer, so the scan stops.
                if (!name.StartsWith(value.Substring(0, iMatchLen), StringComparison.OrdinalIgnoreCase)) {
                    break;
                }
                int j;
                int iOldMatchLen = iMatchLen;
                for (j = iMatchLen; j < value.Length &&
                                name.StartsWith(value.Substring(0, j + 1), StringComparison.OrdinalIgnoreCase); ++j) {
                    // keep going.
                }
                // The index moves only on a strictly longer match, so among equal matches the
                // earliest name wins.
                if (j > iOldMatchLen) {
                    index = i;
                }
                iMatchLen = j;
                if (iMatchLen == value.Length) {
                    // it doesn't get any better than this!
                    break;
                }
            }
            // A unique match needs the whole value matched, a non-empty value, and exactly one
            // member starting with it.
            uniqueMatch = iMatchLen > 0 && iMatchLen == value.Length && members.FindAll(m => {
                return m.Name.StartsWith(value, StringComparison.OrdinalIgnoreCase); }).Count == 1;
        }

        public override int GetCount() {
            return members.Count;
        }

        public override string GetDescription(int index) {
            return members[index].Description;
        }

        public override string GetDisplayText(int index) {
            return GetName(index);
        }

        public override int GetGlyph(int index) {
            if (!string.IsNullOrEmpty(members[index].Glyph)) {
                int res = langSvc.GetImageIndex(members[index].Glyph);
                if (res >= 0)
                    return res; 
            }
            // Image 7 is used when the glyph is empty or the language service gives a negative
            // index for it.
            return 7; // return a default image
        }

        public override string GetName(int index) {
            return members[index].Name;
        }

        public override string OnCommit(IVsTextView textView, string textSoFar, char commitCharacter, int index,
                                ref Microsoft.VisualStudio.TextManager.Interop.TextSpan initialExtent) {
            // GetName only gets the unqualified part of the identifier, so we have to give the framework
            // the whole thing so that we replace the right characters in the code editor window.
            string res = base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
            // Example: textSoFar "obj.na" and base result "name" give "obj.name".
            int dot = textSoFar.LastIndexOf('.');
            if (dot >= 0) {
                res = textSoFar.Substring(0,dot+1) + res;
            }
            return res;
        }

        public override char OnAutoComplete(IVsTextView textView, string committedText, char commitCharacter, int index) {
            // disable auto indentation on the next Enter when auto-completing
            CodeWindowManager cwMgr = langSvc.GetCodeWindowManagerForView(textView);
            if (cwMgr != null) {
                // The flag is set only when the view's filter is a QuavetiaViewFilter; otherwise
                // completion goes on without it.
                QuavetiaViewFilter f = cwMgr.GetFilter(textView) as QuavetiaViewFilter;
                if (f != null) f.disableSmartIndent = true;
            }
            return base.OnAutoComplete(textView, committedText, commitCharacter, index);
        }

        #endregion
    }
}
