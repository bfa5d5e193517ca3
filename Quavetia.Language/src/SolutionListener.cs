/*
 * Follows solution events to drop project models when a project unloads or the solution closes.
 * Check advises the solution only once, and ProjectModelManager calls it on creation.
 * OnBeforeCloseSolution unadvises, unregisters each loaded project, then clears the solution and
 * cookie so a later Check advises again. The remaining events return E_NOTIMPL.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace Quavetia.Language
{
    public class SolutionListener: IVsSolutionEvents
    {
        QuavetiaLanguageService langSvc;
        IVsSolution solution;
        uint cookie;

        public SolutionListener(QuavetiaLanguageService langSvc)
        {
            this.langSvc = langSvc;
        }

        public void Check()
        {
            // Returns early while already advised, so repeated calls never register twice.
            if (solution != null) return;
            solution = langSvc.GetSolution();
            solution.AdviseSolutionEvents(this, out cookie);
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            if (solution != null)
            {
                // Unadvised first; the stored solution is kept until the loop ends because
                // OnBeforeUnloadProject does nothing once it is null.
                solution.UnadviseSolutionEvents(cookie);
                Guid cat = Guid.Empty;
                IEnumHierarchies iter;
                solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref cat, out iter);
                IVsHierarchy[] prjs = new IVsHierarchy[1];
                uint pr;
                // Loaded projects are fetched one at a time and each is unregistered like an
                // unload.
                while (iter.Next(1, prjs, out pr) == VSConstants.S_OK)
                {
                    OnBeforeUnloadProject(prjs[0], null);
                }
            }
            solution = null;
            cookie = 0;

            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            if (solution != null)
            {
                Guid guid;
                // The project is looked up by its solution guid and unregistered from the language
                // service under it.
                solution.GetGuidOfProject(pRealHierarchy, out guid);
                langSvc.UnRegisterProject(guid);
            }
            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.E_NOTIMPL;
        }
    }
}
