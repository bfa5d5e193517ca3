// Stand-in for Visual Studio's Microsoft.VisualStudio.TemplateWizard interfaces, which no registry
// serves: only what the new-project wizard implements. It is compiled into the wizard assembly so
// that IWizard's EnvDTE parameters are the wizard's own EnvDTE declarations (Mono does not treat
// TypeIdentifier types of two assemblies as one).
using System.Collections.Generic;

namespace Microsoft.VisualStudio.TemplateWizard
{
    public enum WizardRunKind
    {
        AsNewItem,
        AsNewProject,
        AsMultiProject
    }

    public interface IWizard
    {
        void BeforeOpeningFile(EnvDTE.ProjectItem projectItem);
        void ProjectFinishedGenerating(EnvDTE.Project project);
        void ProjectItemFinishedGenerating(EnvDTE.ProjectItem projectItem);
        void RunFinished();
        void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams);
        bool ShouldAddProjectItem(string filePath);
    }
}
