namespace _BELDETEC.Properties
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
                    resourceMan = new global::System.Resources.ResourceManager("_BELDETEC.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        // placeholder art for every gauge part
        internal static global::System.Drawing.Bitmap blank
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("blank"); }
        }
    }
}
