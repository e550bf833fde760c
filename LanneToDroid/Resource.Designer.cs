#pragma warning disable 1591

namespace LanneTo.Droid {
    
    
    /// <summary>
    ///  Wrapper getters for Android resources defined in Java.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.1.111")]
    public partial class Resource {
        
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }

        public partial class Color {
            // aapt resource value: 0x7f050000
            public const int notification_color = 2131034112;

            static Color() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Color() {
            }
        }

        public partial class Drawable {
            // aapt resource value: 0x7f070000
            public const int icon = 2131165184;

            // aapt resource value: 0x7f070001
            public const int icon_notification = 2131165185;

            // aapt resource value: 0x7f070002
            public const int icon_notification_torviria_secondary = 2131165186;

            // aapt resource value: 0x7f070003
            public const int marker_c0 = 2131165187;

            // aapt resource value: 0x7f070004
            public const int marker_c1 = 2131165188;

            // aapt resource value: 0x7f070005
            public const int marker_c2 = 2131165189;

            // aapt resource value: 0x7f070006
            public const int marker_c3 = 2131165190;

            static Drawable() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Drawable() {
            }
        }

        public partial class Id {
            // aapt resource value: 0x7f080000
            public const int street_view_panorama = 2131230720;

            // aapt resource value: 0x7f080001
            public const int txtInfoAddress = 2131230721;

            // aapt resource value: 0x7f080002
            public const int txtInfoDate = 2131230722;

            // aapt resource value: 0x7f080003
            public const int txtInfoSpeedLimit = 2131230723;

            // aapt resource value: 0x7f080004
            public const int txtInfoTitle = 2131230724;

            // aapt resource value: 0x7f080005
            public const int txtInfoTitle2 = 2131230725;

            static Id() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Id() {
            }
        }

        public partial class Layout {
            // aapt resource value: 0x7f0b0000
            public const int infoWindowContent = 2131427328;

            // aapt resource value: 0x7f0b0001
            public const int StreetViewLayout = 2131427329;

            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Layout() {
            }
        }

        public partial class Style {
            // aapt resource value: 0x7f100000
            public const int MyTheme = 2131755008;

            // aapt resource value: 0x7f100001
            public const int MyTheme_Splash = 2131755009;
        }
    }
}
