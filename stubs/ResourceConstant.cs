// Stand-in for the class that the Android build generates from src/Platforms/Android/Resources/:
// one id for each file in drawable/, numbered as aapt numbers them.
namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Drawable
        {
            public const int card_blue = 0x7f020000;
            public const int card_green = 0x7f020001;
            public const int card_red = 0x7f020002;
            public const int login_bg = 0x7f020003;
            public const int logo = 0x7f020004;
        }
    }
}
