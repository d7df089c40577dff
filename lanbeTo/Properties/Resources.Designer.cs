namespace _lanbeTo.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("_lanbeTo.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap check
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("check"); }
        }

        internal static global::System.Drawing.Bitmap delete
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("delete"); }
        }
    }
}
