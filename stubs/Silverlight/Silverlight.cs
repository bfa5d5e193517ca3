// Stand-in for Visual Studio's Microsoft.VisualStudio.Web.Silverlight interfaces, which no registry
// serves: only the members that the new-project wizard calls.
namespace Microsoft.VisualStudio.Web.Silverlight
{
    /// <summary>
    /// A Silverlight application project.
    /// </summary>
    public interface IVsSilverlightProject
    {
    }

    /// <summary>
    /// A web project that hosts the output of Silverlight projects.
    /// </summary>
    public interface IVsSilverlightProjectConsumer
    {
        void LinkToSilverlightProject(string destinationFolder, bool enableSilverlightDebugging, bool deployPdb, IVsSilverlightProject silverlightProject);
    }

    public interface IVsSilverlightProjectConsumer2
    {
        void CountOfSilverlightOutputs(out uint count);
    }
}
