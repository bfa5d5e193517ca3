// Stand-in for Visual Studio's template engine, which can't be had here. It runs a multi-project
// template the way the engine does: the wizard's RunStarted with the DTE and the replacements for
// the solution and then for each project, and RunFinished once the projects exist. The solution,
// its projects, configurations and references are plain objects made here, handed to the wizard
// as its own EnvDTE interfaces through proxies (the wizard declares them itself, and Mono does not
// treat equal interop types of two assemblies as one).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TemplateWizard;
using Microsoft.VisualStudio.Web.Silverlight;
using Quavetia.Project.Wizard;
using VisualStudio.StandIn;

namespace TemplateEngine.StandIn
{
    public class Item
    {
        public static Type Interop(string name)
        {
            return name == "IServiceProvider" ? typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider)
                : typeof(NewProjectWizard).Assembly.GetType(name, true);
        }

        public object Proxy;

        protected Item(params string[] types)
        {
            Proxy = ComProxy.Create(this, types.Select(Interop).ToArray());
        }
    }

    public class Items : Item
    {
        public List<Item> List = new List<Item>();

        public Items(string type) : base(type) { }

        public IEnumerator GetEnumerator() { return List.Select(i => i.Proxy).ToList().GetEnumerator(); }

        public object AddProject(object project)
        {
            Reference r = new Reference(((Project)ComProxy.TargetOf(project)).Name, this);
            List.Add(r);
            return r.Proxy;
        }
    }

    public class Property : Item
    {
        public Property(string name, object value) : base("EnvDTE.Property") { Name = name; Value = value; }
        public object Value { get; set; }
        public string Name { get; set; }
    }

    public class Reference : Item
    {
        private Items owner;
        public Reference(string name, Items owner) : base("VSLangProj.Reference") { Name = name; this.owner = owner; }
        public string Name { get; set; }
        public void Remove() { owner.List.Remove(this); }
    }

    public class Project : Item
    {
        public Items Props = new Items("EnvDTE.Properties");
        public Items Refs = new Items("VSLangProj.References");

        public Project(string name, string type = null, params string[] references) : base("EnvDTE.Project", "VSLangProj.VSProject")
        {
            Name = name;
            FullName = "/solution/" + name + "/" + name + ".csproj";
            if (type != null) Props.List.Add(new Property("QuavetiaProjectType", type));
            foreach (string r in references) Refs.List.Add(new Reference(r, Refs));
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public object Properties { get { return Props.Proxy; } }
        public object Object { get { return Proxy; } }
        public object References { get { return Refs.Proxy; } }
    }

    public class Context : Item
    {
        public Context(string project) : base("EnvDTE.SolutionContext") { ProjectName = project; ShouldBuild = true; }
        public string ProjectName { get; set; }
        public bool ShouldBuild { get; set; }
    }

    public class Configuration : Item
    {
        public Items Contexts = new Items("EnvDTE.SolutionContexts");
        public Configuration() : base("EnvDTE.SolutionConfiguration") { }
        public object SolutionContexts { get { return Contexts.Proxy; } }
    }

    /// <summary>
    /// The hierarchy of a web project that consumes Silverlight outputs.
    /// </summary>
    public class WebHierarchy : IVsSilverlightProjectConsumer, IVsSilverlightProjectConsumer2
    {
        public List<string> Links = new List<string>();

        public void LinkToSilverlightProject(string folder, bool debugging, bool deployPdb, IVsSilverlightProject project)
        {
            // Only the folder is kept; the debugging, PDB and project arguments are ignored in
            // this stub, where Visual Studio links the Silverlight project's output into that
            // folder.
            Links.Add(folder);
        }

        public void CountOfSilverlightOutputs(out uint count) { count = (uint)Links.Count; }
    }

    public class SilverlightHierarchy : IVsSilverlightProject
    {
    }

    /// <summary>
    /// The solution, which is also the DTE and the service provider that gives SVsSolution.
    /// </summary>
    public class SolutionItem : Item
    {
        public Items ProjectList = new Items("EnvDTE.Projects");
        public Items Configurations = new Items("EnvDTE.SolutionConfigurations");
        public Dictionary<string, object> Hierarchies = new Dictionary<string, object>();

        public SolutionItem(params Project[] projects)
            : base("EnvDTE._DTE", "EnvDTE.Solution", "EnvDTE.SolutionBuild", "IServiceProvider")
        {
            ProjectList.List.AddRange(projects);
            foreach (string name in new[] { "Debug", "Release" })
            {
                Configuration conf = new Configuration();
                conf.Contexts.List.AddRange(projects.Select(p => new Context(p.Name)));
                Configurations.List.Add(conf);
            }
        }

        public object Solution { get { return Proxy; } }
        public object Projects { get { return ProjectList.Proxy; } }
        public object SolutionBuild { get { return Proxy; } }
        public object SolutionConfigurations { get { return Configurations.Proxy; } }

        public int GetProjectOfUniqueName(string name, out IVsHierarchy hierarchy)
        {
            object h;
            hierarchy = Hierarchies.TryGetValue(name, out h) ? ComProxy.Create<IVsHierarchy>(h) : null;
            return h != null ? 0 : ComProxy.E_NOTIMPL;
        }

        public int QueryService(ref Guid service, ref Guid riid, out IntPtr obj)
        {
            obj = IntPtr.Zero;
            // Only SVsSolution is served here; any other service answers E_NOTIMPL, where Visual
            // Studio's service provider serves many.
            if (service != typeof(SVsSolution).GUID) return ComProxy.E_NOTIMPL;
            obj = Marshal.GetIUnknownForObject(ComProxy.Create<IVsSolution>(this));
            return 0;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Runs the wizard for a solution template and then for each of its projects.
        /// </summary>
        public static void Run(SolutionItem solution, Dictionary<string, string> solutionParams, params Dictionary<string, string>[] projectParams)
        {
            // customParams is empty in this stub, where Visual Studio passes the template's file
            // path in it.
            new NewProjectWizard().RunStarted(solution.Proxy, solutionParams, WizardRunKind.AsMultiProject, new object[0]);
            foreach (Dictionary<string, string> p in projectParams)
            {
                IWizard wizard = new NewProjectWizard();
                // Each project gets only RunStarted and RunFinished; ProjectFinishedGenerating and
                // ShouldAddProjectItem are never called in this stub, where Visual Studio calls
                // them while it makes the project.
                wizard.RunStarted(solution.Proxy, p, WizardRunKind.AsNewProject, new object[0]);
                wizard.RunFinished();
            }
        }

        public static void Main()
        {
            Project model = new Project("Acme.Model.xomproj", "Model");
            Project core = new Project("Acme.Core", "Core", "System", "SlnPrjRef:Acme.Services");
            Project services = new Project("Acme.Services", "Services");
            Project client = new Project("Acme.Silverlight", "Client");
            Project web = new Project("Acme.Silverlight.Web", "Web");
            SolutionItem solution = new SolutionItem(model, core, services, client, web);
            WebHierarchy webHierarchy = new WebHierarchy();
            solution.Hierarchies[web.FullName] = webHierarchy;
            solution.Hierarchies[client.FullName] = new SilverlightHierarchy();

            var projectParams = new Dictionary<string, string> { { "$safeprojectname$", "Acme.Core" }, { "$rootnamespace$", "$safeprojectname$" } };
            Run(solution, new Dictionary<string, string> { { "$shr.Company$", "Acme" } }, projectParams, new Dictionary<string, string>());

            foreach (var p in projectParams.OrderBy(p => p.Key)) Console.WriteLine("replacement {0} = {1}", p.Key, p.Value);
            foreach (Context c in ((Configuration)solution.Configurations.List[0]).Contexts.List) Console.WriteLine("build {0}: {1}", c.ProjectName, c.ShouldBuild);
            Console.WriteLine("references of Acme.Core: {0}", string.Join(", ", core.Refs.List.Select(r => ((Reference)r).Name)));
            Console.WriteLine("Silverlight outputs linked to Acme.Silverlight.Web: {0}", string.Join(", ", webHierarchy.Links));
        }
    }
}
