/*
 * Central lookup for how each activity type looks in the UI: its icon image, font-glyph label,
 * localized name and color, plus the lists that sort types into those recorded as spans of time or
 * as single instants. Sizes come from the platform's named label size, so icons scale with the
 * device idiom. GetIcon builds its Image from the embedded-resource table through
 * GetImageSourceFromActivityType. Colors are delegated to the debrief ActivityColors hex table.
 * IsActivityATimeStamp consults only the full timestamp list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Liveborn.Debrief;
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;
using ActivityColors = Liveborn.Debrief.ActivityColors;

namespace Liveborn
{
    public static class ActivityDefinitions
    {
        /// <summary>
        /// Base icon edge is twice the named label size, Micro on phones and Large elsewhere; with
        /// a named size of 10 this gives 20.
        /// </summary>
        private static readonly double IconSize = Device.GetNamedSize(Device.Idiom == TargetIdiom.Phone ? NamedSize.Micro : NamedSize.Large, typeof(Label)) * 2f;
        
        /// <summary>
        /// Half again the base size; with a base of 20 this is 30.
        /// </summary>
        public static readonly double LargestIconSize = IconSize * 1.5f;

        /// <summary>
        /// Prefix of the embedded resource names, so each image file must be compiled into the
        /// assembly under this namespace path.
        /// </summary>
        private const string ImagePath = "Liveborn.Images.Activities.";

        /// <summary>
        /// Image sources are created once when the class is first used. NotBreathing and Gasping
        /// have names but no entry here, so asking for their image throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ActivityType, ImageSource> ActivityImages = new Dictionary<ActivityType, ImageSource>
        {
            {ActivityType.SkinToSkin, ImageSource.FromResource(ImagePath + "skin_to_skin.png") },
            {ActivityType.DryStimulate, ImageSource.FromResource(ImagePath + "dry_stimulate.png") },
            {ActivityType.Suction, ImageSource.FromResource(ImagePath + "suction.png") },
            {ActivityType.Ventilation, ImageSource.FromResource(ImagePath + "ventilate.png")},
            {ActivityType.ImproveVentilation, ImageSource.FromResource(ImagePath + "improve_ventilation.png")},
            {ActivityType.Other, ImageSource.FromResource(ImagePath + "other.png") },
            {ActivityType.ClampCord, ImageSource.FromResource(ImagePath + "clamp_cord.png")},
            {ActivityType.CheckHr, ImageSource.FromResource(ImagePath + "check_hr.png") },
            {ActivityType.Breathing, ImageSource.FromResource(ImagePath + "crying.png") },
        };

        /// <summary>
        /// Types shown as spans in the full registration layout; ClampCord, ImproveVentilation,
        /// CheckHr and Other are single instants instead.
        /// </summary>
        public static readonly ActivityType[] TimeSpanActivities = {
            ActivityType.SkinToSkin,
            ActivityType.DryStimulate,
            ActivityType.Suction,
            ActivityType.Ventilation
        };
        
        public static readonly ActivityType[] TimeStampActivities = {
            ActivityType.ClampCord,
            ActivityType.ImproveVentilation,
            ActivityType.CheckHr,
            ActivityType.Other,
        };
        
        /// <summary>
        /// Simplified layout replaces SkinToSkin with Breathing and keeps only ClampCord as an
        /// instant.
        /// </summary>
        public static readonly ActivityType[] SimplifiedTimeSpanActivities = {
            ActivityType.Breathing,
            ActivityType.DryStimulate,
            ActivityType.Suction,
            ActivityType.Ventilation
        };
        
        public static readonly ActivityType[] SimplifiedTimeStampActivities = {
            ActivityType.ClampCord,
        };

        /// <summary>
        /// Maps each type to its localized resource string; any value not listed in the switch
        /// throws.
        /// </summary>
        public static string GetActivityTypeName(ActivityType type)
        {
            switch (type)
            {
                case ActivityType.SkinToSkin:
                    return Localization.AppResources.ActivityNameSkinToSkin;
                case ActivityType.DryStimulate:
                    return Localization.AppResources.ActivityNameDryStimulate;
                case ActivityType.Suction:
                    return Localization.AppResources.ActivityNameSuction;
                case ActivityType.Ventilation:
                    return Localization.AppResources.ActivityNameVentilation;
                case ActivityType.ImproveVentilation:
                    return Localization.AppResources.ActivityNameImproveVentilation;
                case ActivityType.Other:
                    return Localization.AppResources.ActivityNameOther;
                case ActivityType.NotBreathing:
                    return Localization.AppResources.ActivityNameNotBreathing;
                case ActivityType.Gasping:
                    return Localization.AppResources.ActivityNameGasping;
                case ActivityType.Breathing:
                    return Localization.AppResources.ActivityNameBreathing;
                case ActivityType.ClampCord:
                    return Localization.AppResources.ActivityNameClampCord;
                case ActivityType.CheckHr:
                    return Localization.AppResources.ActivityNameCheckHr;
                default:
                    throw new Exception("Unknown activity type: " + type);
            }
        }

        /// <summary>
        /// ImproveVentilation is drawn at LargestIconSize and all other types at IconSize;
        /// AspectFit keeps the image's proportions inside that square.
        /// </summary>
        internal static View GetIcon(ActivityType activityType)
        {
            var iconSize = IconSize;
            if (activityType == ActivityType.ImproveVentilation)
            {
                iconSize = LargestIconSize;
            }

            var imageIcon = new Image
            {
                Source = GetImageSourceFromActivityType(activityType),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = iconSize,
                HeightRequest = iconSize,
                Aspect = Aspect.AspectFit
            };

            return imageIcon;
        }

        public static ImageSource GetImageSourceFromActivityType(ActivityType type)
        {
            return ActivityImages[type];
        }

        /// <summary>
        /// Parses the hex string from the debrief color table into a Forms Color.
        /// </summary>
        public static Color GetColor(ActivityType activityType)
        {
            return Color.FromHex(ActivityColors.GetColorHex(activityType));
        }
        
        /// <summary>
        /// Checks only TimeStampActivities, so Breathing from the simplified span list returns
        /// false.
        /// </summary>
        public static bool IsActivityATimeStamp(ActivityType activityType)
        {
            return TimeStampActivities.Contains(activityType);
        }

        /// <summary>
        /// Glyph size is the named size times 1.5, smaller than the image icons' factor of 2; the
        /// icon's font family selects which glyph its Symbol draws.
        /// </summary>
        public static Label GetFontIcon(Icon icon)
        {
            var fontSize = Device.GetNamedSize(Device.Idiom == TargetIdiom.Phone ? NamedSize.Micro : NamedSize.Large, typeof(Label));
            return new Label
            {
                FontSize = fontSize * 1.5,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString(),
                TextColor = StyleGuide.DarkGreyText
            };
        }
    }
}
