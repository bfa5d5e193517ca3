/*
 * Implements a template wizard that shares replacement parameters across the projects of a
 * multi-project template and then wires the generated solution together. RunStarted comes first.
 * It resolves $var$ placeholders whose parts are all known, gathers "$shr." parameters and one
 * entry per existing project type into the static sharedDictionary, and copies those back into the
 * replacements. RunFinished then excludes .xomproj projects from every configuration's build,
 * swaps "SlnPrjRef:" placeholder references for real project references, and links Silverlight
 * output into the ClientBin of each ".Silverlight.Web" project.
 */
using EnvDTE;

using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TemplateWizard;
using Microsoft.VisualStudio.Web.Silverlight;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VSLangProj;

namespace Quavetia.Project.Wizard
{
    public class NewProjectWizard : IWizard
    {
        #region IWizard Members

        /// <summary>
        /// Assigned in RunStarted and read in RunFinished, so RunStarted must run first on the same
        /// instance.
        /// </summary>
        protected _DTE dte;

        /// <summary>
        /// Static, so values persist across wizard instances in the same process until a
        /// multi-project run clears them.
        /// </summary>
        public static Dictionary<string, string> sharedDictionary = new Dictionary<string, string>();

        public void BeforeOpeningFile(EnvDTE.ProjectItem projectItem)
        {
        }

        public void ProjectFinishedGenerating(EnvDTE.Project project)
        {
        }

        public void ProjectItemFinishedGenerating(EnvDTE.ProjectItem projectItem)
        {
        }

        public void RunFinished()
        {
            // configure build steps
            foreach (SolutionConfiguration conf in dte.Solution.SolutionBuild.SolutionConfigurations)
            {
                foreach (SolutionContext sc in conf.SolutionContexts)
                {
                    // Example: a context named "Foo.xomproj" gets false, while "Foo.csproj" gets
                    // true, even if it was switched off before.
                    sc.ShouldBuild = !sc.ProjectName.EndsWith(".xomproj");
                }
            }

            foreach (EnvDTE.Project prj in dte.Solution.Projects)
            {
                // Projects whose automation object is not a VSProject are skipped entirely,
                // including the Silverlight step below.
                var p = prj.Object as VSProject;
                if (p != null)
                {
                    foreach (Reference r in p.References)
                    {
                        if (r.Name.StartsWith("SlnPrjRef:"))
                        {
                            // 10 is the length of "SlnPrjRef:", so "SlnPrjRef:Core" yields "Core",
                            // which is compared exactly against each solution project's Name.
                            string projName = r.Name.Substring(10);
                            foreach (EnvDTE.Project p2 in dte.Solution.Projects)
                            {
                                if (p2.Name == projName)
                                {
                                    // replace the placeholder reference with a reference to the solution project
                                    r.Remove();
                                    p.References.AddProject(p2);
                                }
                            }
                        }
                    }
                    // Add client bin folder to the Silverlight web project
                    if (prj.Name.EndsWith(".Silverlight.Web"))
                    {
                        // The DTE object is used as an OLE service provider here, to obtain the
                        // IVsSolution service.
                        ServiceProvider serviceProvider = new ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
                        IVsSolution sln = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;
                        IVsHierarchy silverlightHierarchy;
                        // Example: a FullName ending "App.Silverlight.Web.csproj" becomes one
                        // ending "App.Silverlight.csproj"; Replace drops every ".Web" occurrence,
                        // not only the suffix.
                        sln.GetProjectOfUniqueName(prj.FullName.Replace(".Web", ""), out silverlightHierarchy);
                        IVsHierarchy webHierarchy;
                        sln.GetProjectOfUniqueName(prj.FullName, out webHierarchy);

                        // Only add silverlight output if none is linked yet
                        IVsSilverlightProjectConsumer2 webConsumer2 = webHierarchy as IVsSilverlightProjectConsumer2;
                        // Stays 0 when the web hierarchy lacks IVsSilverlightProjectConsumer2, so
                        // linking is then attempted without the count check.
                        uint cOutputs = 0;
                        if (webConsumer2 != null) webConsumer2.CountOfSilverlightOutputs(out cOutputs);

                        IVsSilverlightProjectConsumer webConsumer = webHierarchy as IVsSilverlightProjectConsumer;
                        IVsSilverlightProject silverlightProject = silverlightHierarchy as IVsSilverlightProject;
                        if (webConsumer != null && silverlightProject != null && cOutputs == 0)
                        {
                            // Add output containers (class libraries) to the ClientBin directory, but don't deploy.
                            webConsumer.LinkToSilverlightProject("ClientBin", true, false, silverlightProject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before the shared parameters are handled, each replacement value is scanned for lazy
        /// $...$ tokens and is rewritten only if it has at least one token and every token is
        /// itself a key. Example: with "$a$" = "x", the value "$a$-$b$" stays unchanged if "$b$" is
        /// absent, and otherwise becomes "x-" followed by the value of "$b$". ToList materialises
        /// the candidates before the dictionary is written.
        /// </summary>
        public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams)
        {
            this.dte = (_DTE)automationObject;

            // first check for any unresolved shared $vars$ and replace them with values from dictionary
            foreach (var p in replacementsDictionary.Select(par => new { par, matches = Regex.Matches(par.Value, @"\$.*?\$").Cast<Match>() })
                .Where(m => m.matches.Count() > 0 && m.matches.All(r => replacementsDictionary.ContainsKey(r.Value)))
                .Select(m => m.par).ToList())
                replacementsDictionary[p.Key] = Regex.Replace(p.Value, @"\$.*?\$", m => replacementsDictionary[m.Value]);

            // Only a multi-project run resets the shared values, so a single-project run can reuse
            // values left by an earlier run.
            if (runKind == WizardRunKind.AsMultiProject)
            {
                // when creating a new multi-project solution, we need to clear shared params
                sharedDictionary.Clear();
            }
            // load any Shared params first
            var shParams = replacementsDictionary.Where(par => par.Key.StartsWith("$shr."));
            foreach (var par in shParams)
            {
                // Because SetSharedParam never overwrites, "$shr." values supplied by the template
                // take precedence over the project-type entries added next.
                SetSharedParam(par.Key, par.Value);
            }

            // set any existing project-level parameters to the shared ones
            foreach (EnvDTE.Project prj in dte.Solution.Projects)
            {
                // Each property is matched by name; projects without a QuavetiaProjectType
                // property contribute nothing.
                foreach (EnvDTE.Property prop in prj.Properties)
                {
                    if (prop.Name == "QuavetiaProjectType")
                    {
                        // A project whose QuavetiaProjectType is "Web" makes "$shr.Web$" resolve to
                        // that project's name.
                        string param = "$shr." + prop.Value + "$";
                        SetSharedParam(param, prj.Name);
                    }
                }
            }
            // finally load the rest of the shared parameters
            foreach (string key in sharedDictionary.Keys)
            {
                // Values already in the template's dictionary win over shared ones; shared keys
                // keep their $ delimiters, so they substitute like any other template parameter.
                if (!replacementsDictionary.ContainsKey(key)) replacementsDictionary[key] = sharedDictionary[key];
            }
        }

        /// <summary>
        /// First write wins: a later call with an existing key is ignored, including calls from
        /// other instances, since the dictionary is static.
        /// </summary>
        public static void SetSharedParam(string param, string value)
        {
            if (!sharedDictionary.ContainsKey(param)) sharedDictionary[param] = value;
        }

        public bool ShouldAddProjectItem(string filePath)
        {
            // Every item in the template is kept.
            return true;
        }

        #endregion
    }
}
