/*
 * Interface tagged with the shared language GUID, for registering a project hierarchy with a
 * schemas path.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;

namespace Quavetia.Shared
{
    [Guid(Const.GuidQuavetiaLanguageString)]
    public interface IQuavetiaLanguage
    {
        void RegisterProject(IVsHierarchy project, Guid projGuid, string schemasPath);
    }
}
