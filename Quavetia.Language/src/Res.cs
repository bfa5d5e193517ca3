using System.Resources;

namespace Quavetia.Language
{
    /// <summary>
    /// The resources of the language package (Res.resx): the images that completion lists and
    /// the object browser show by key.
    /// </summary>
    internal class Res
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager("Quavetia.Language.Res", typeof(Res).Assembly);
                return resourceManager;
            }
        }
    }
}
