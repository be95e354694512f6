/*
 * Holds application-wide flags in one shared instance created by the static constructor;
 * ProjectSaved starts false, and the public Instance setter lets callers replace the shared
 * object.
 */
namespace MeltaVio
{
    public sealed class GlobalProperties
    {
        static GlobalProperties()
        {
            instance = new GlobalProperties();
        }

        private GlobalProperties()
        { }

        static private GlobalProperties instance;

        static public GlobalProperties Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        private bool projectSaved = false;

        public bool ProjectSaved
        {
            get { return projectSaved; }
            set { projectSaved = value; }
        }
    }
}
