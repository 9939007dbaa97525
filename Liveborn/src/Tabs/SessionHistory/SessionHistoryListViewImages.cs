/*
 * Loads, once and as static fields, the nine status icons used by the session history rows from
 * embedded resources. There are three states each for the Moyo, NeoBeat and observation icons.
 */
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory
{
    public static class SessionHistoryListViewImages
    {
        public static readonly ImageSource MoyoGrey = GetImageSource("moyo_grey");

        public static readonly ImageSource MoyoGreyCloud = GetImageSource("moyo_grey_cloud");
        public static readonly ImageSource MoyoRed = GetImageSource("moyo_red");

        public static readonly ImageSource NeoBeatGrey = GetImageSource("neobeat_grey");
        public static readonly ImageSource NeoBeatGreyCloud = GetImageSource("neobeat_grey_cloud");
        public static readonly ImageSource NeoBeatRed = GetImageSource("neobeat_red");

        public static readonly ImageSource ObservationGrey = GetImageSource("observation_grey");
        public static readonly ImageSource ObservationGreyCloud = GetImageSource("observation_grey_cloud");
        public static readonly ImageSource ObservationRed = GetImageSource("observation_red");

        private static ImageSource GetImageSource(string image)
        {
            // The name is joined into an embedded resource id, so each image must be embedded
            // under exactly this path with a .png extension.
            return ImageSource.FromResource("Liveborn.Tabs.SessionHistory.Images.StatusDetails." + image + ".png");
        }
    }
}
