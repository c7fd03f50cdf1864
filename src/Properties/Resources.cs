/*
 * Strongly typed access to the assembly's embedded bitmaps. Each image property looks its resource
 * up by name through one shared ResourceManager, using the culture held in Culture. Each image is
 * fetched afresh on every property read, not cached here.
 */
namespace norviLio.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        /// <summary>
        /// Created on the first read of ResourceManager and reused for every later lookup.
        /// </summary>
        private static System.Resources.ResourceManager resourceMan;
        /// <summary>
        /// Stays null until Culture is set; a null culture makes ResourceManager.GetObject use the
        /// current UI culture.
        /// </summary>
        private static System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// The resource key must match the embedded name exactly; GetObject returns null for an
        /// unknown key, so the property would then return null.
        /// </summary>
        internal static System.Drawing.Bitmap debug16 => (System.Drawing.Bitmap)ResourceManager.GetObject("debug16", resourceCulture);

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    // The base name must equal the embedded .resources name (root namespace plus
                    // "Properties.Resources"), or every lookup fails.
                    resourceMan = new global::System.Resources.ResourceManager("norviLio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                // Affects every later image read, because all properties pass resourceCulture to
                // GetObject.
                resourceCulture = value;
            }
        }


        /// <summary>
        /// The property name uses underscores, but the lookup key keeps the hyphens of the resource
        /// name, e.g. "electric-current-symbol16".
        /// </summary>
        internal static System.Drawing.Bitmap electric_current_symbol16 => (System.Drawing.Bitmap)ResourceManager.GetObject("electric-current-symbol16", resourceCulture);

        internal static System.Drawing.Bitmap forward_media_step16 => (System.Drawing.Bitmap)ResourceManager.GetObject("forward-media-step16", resourceCulture);

        internal static System.Drawing.Bitmap gear_option167 => (System.Drawing.Bitmap)ResourceManager.GetObject("gear-option167", resourceCulture);

        internal static System.Drawing.Bitmap info_button16 => (System.Drawing.Bitmap)ResourceManager.GetObject("info-button16", resourceCulture);

        internal static System.Drawing.Bitmap open_file_button16 => (System.Drawing.Bitmap)ResourceManager.GetObject("open-file-button16", resourceCulture);

        internal static System.Drawing.Bitmap pause_button16 => (System.Drawing.Bitmap)ResourceManager.GetObject("pause-button16", resourceCulture);

        internal static System.Drawing.Bitmap pencil_edit_button16 => (System.Drawing.Bitmap)ResourceManager.GetObject("pencil-edit-button16", resourceCulture);

        internal static System.Drawing.Bitmap play_button_arrowhead16 => (System.Drawing.Bitmap)ResourceManager.GetObject("play-button-arrowhead16", resourceCulture);

        internal static System.Drawing.Bitmap stop_button_black_rounded_square16 => (System.Drawing.Bitmap)ResourceManager.GetObject("stop-button-black-rounded-square16", resourceCulture);
    }
}
