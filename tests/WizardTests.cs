using System.Collections.Generic;
using System.Linq;
using TemplateEngine.StandIn;
using Xunit;

namespace Quavetia.Tests
{
    public class WizardTests
    {
        TemplateEngine.StandIn.Project model = new TemplateEngine.StandIn.Project("Acme.Model.xomproj", "Model");
        /// <summary>
        /// Core references System, the Services project and a project that is not in the solution.
        /// </summary>
        TemplateEngine.StandIn.Project core = new TemplateEngine.StandIn.Project("Acme.Core", null, "System", "SlnPrjRef:Acme.Services", "SlnPrjRef:Missing");
        TemplateEngine.StandIn.Project services = new TemplateEngine.StandIn.Project("Acme.Services", "Services");
        TemplateEngine.StandIn.Project client = new TemplateEngine.StandIn.Project("Acme.Silverlight");
        TemplateEngine.StandIn.Project web = new TemplateEngine.StandIn.Project("Acme.Silverlight.Web");
        WebHierarchy webHierarchy = new WebHierarchy();
        SolutionItem solution;

        public WizardTests()
        {
            solution = new SolutionItem(model, core, services, client, web);
            solution.Hierarchies[web.FullName] = webHierarchy;
            solution.Hierarchies[client.FullName] = new SilverlightHierarchy();
        }

        [Fact]
        public void RunStartedSharesParametersAcrossProjects()
        {
            var first = new Dictionary<string, string> { { "$shr.Company$", "Acme" } };
            // Values may use other parameters: $safeprojectname$ and $shr.Company$ expand,
            // $unknown$ is left as it is, and this run's own shared value Other wins over Acme
            // from the earlier run.
            var second = new Dictionary<string, string> { { "$shr.Company$", "Other" }, { "$ns$", "$safeprojectname$.Data" }, { "$safeprojectname$", "Acme.Core" }, { "$x$", "$unknown$" }, { "$title$", "$safeprojectname$ of $shr.Company$" } };
            Program.Run(solution, new Dictionary<string, string>(), first, second);
            Assert.Equal("Acme.Core.Data", second["$ns$"]);
            Assert.Equal("$unknown$", second["$x$"]);
            Assert.Equal("Acme.Core of Other", second["$title$"]);
            Assert.Equal("Other", second["$shr.Company$"]);
            // Shared parameters also gain one per named project, so Services yields $shr.Services$
            // = Acme.Services.
            Assert.Equal("Acme.Services", second["$shr.Services$"]);

            var next = new Dictionary<string, string>();
            // A new Run starts without the shared values of the previous one.
            Program.Run(solution, new Dictionary<string, string>(), next);
            Assert.False(next.ContainsKey("$shr.Company$"));
        }

        [Fact]
        public void RunFinishedSetsBuildsReferencesAndSilverlightLink()
        {
            Program.Run(solution, new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>());
            foreach (Configuration conf in solution.Configurations.List)
                Assert.Equal(new[] { false, true, true, true, true }, conf.Contexts.List.Select(c => ((Context)c).ShouldBuild));
            // The solution reference to Services ends up as a plain project reference at the end
            // of the list, while the one to the missing project stays as it was.
            Assert.Equal(new[] { "System", "SlnPrjRef:Missing", "Acme.Services" }, core.Refs.List.Select(r => ((Reference)r).Name));
            // The web project receives a ClientBin link for the client project.
            Assert.Equal(new[] { "ClientBin" }, webHierarchy.Links);
        }
    }
}
