/*
 * Draws one session's activity registrations as a Gantt-style row. Each registration's horizontal
 * position and width are proportional to its time within the session. Registrations with no stop
 * time appear as fixed-size icons; the rest appear as bordered coloured bars. Each drawn item
 * carries a comment icon positioned relative to it. Tapping an item opens a multiline input box;
 * saving from it writes the comment back into the registration and raises CommentChanged.
 */
using System;
using System.Linq;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using Liveborn.Debrief;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
	public class ActivityLayout : RelativeLayout
	{
		/// <summary>
		/// Vertical inset in device-independent units. It feeds LineMargin and the icon's vertical
		/// offset.
		/// </summary>
		private static float LineMarginDip = 2;
		public static Thickness LineMargin = new Thickness(0, LineMarginDip);
		private static ImageSource CommentsIcon = ImageSource.FromResource("Liveborn.Images.comments.png");
		public ActivityLayoutViewModel ViewModel;
		/// <summary>
		/// Base icon size, taken from the platform's Label font size: small on phones, large
		/// otherwise. Icons are drawn at 1.6 times this value.
		/// </summary>
		private static double DiamondWidth = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Large, typeof(Label));

		/// <summary>
		/// Raised after a comment is saved from the popup, carrying the registration that was
		/// already updated.
		/// </summary>
		public event EventHandler<ActivityLayoutRegistrationViewModel> CommentChanged;

		public ActivityLayout(
			ActivityLayoutViewModel viewModel,
			bool readOnly)
		{
			ViewModel = viewModel;

			// Reference-line registrations are sorted last so they are added after everything else
			// and therefore drawn on top. OrderBy is stable, so the other registrations keep their
			// list order.
			foreach (var registration in viewModel.Registrations.OrderBy(r => r.ActivityType == ActivityType.PostITRefLine ? 1 : 0))
			{
				if (registration.Deleted)
				{
					continue;
				}

				View mainView = null;
				if (registration.IsPoint)
				{
					mainView = ActivityDefinitions.GetIcon(registration.ActivityType);
					// Only the height is requested for icons; the width constraint below is null,
					// so the icon uses its own measured width.
					mainView.HeightRequest = DiamondWidth * 1.6f;
					Children.Add(mainView,
						Constraint.RelativeToParent((parent) => GetXOffset(parent, viewModel.SessionEndTime, registration)),
						Constraint.Constant((DiamondWidth * 1.6f / 2.0f) - LineMarginDip * 6),
						null,
						null);
				}
				else
				{
					mainView = GetBox(registration.ActivityType);
					Children.Add(mainView,
						Constraint.RelativeToParent((parent) => GetXOffset(parent, viewModel.SessionEndTime, registration)),
						null,
						Constraint.RelativeToParent((parent) => GetWidth(parent, viewModel.SessionEndTime, registration)),
						null);
				}

				// InputTransparent lets taps on the icon fall through to mainView, which holds the
				// tap recognizer. The icon starts hidden when the comment is blank or whitespace.
				var commentIcon = new Image
				{
					Source = CommentsIcon,
					VerticalOptions = LayoutOptions.Center,
					InputTransparent = true,
					IsVisible = !string.IsNullOrWhiteSpace(registration.Comment)
				};

				// relative to mainView
				if (registration.IsPoint)
				{
					Children.Add(
						commentIcon,
						Constraint.RelativeToView(mainView, (layout, view) => mainView.Bounds.Right - mainView.Width / 4.0f), // Right - 1/4 width,
						Constraint.RelativeToView(mainView, (layout, view) => mainView.Y - mainView.Height / 4.0f),
						Constraint.RelativeToView(mainView, (layout, view) => GetCommentHeight(view)),
						Constraint.RelativeToView(mainView, (layout, view) => GetCommentHeight(view)));
				}
				else
				{
					Children.Add(
						commentIcon,
						Constraint.RelativeToView(mainView, (Layout, view) => view.X - GetCommentHeight(view) / 2.0f + view.Width / 2.0f), // Middle - 1/2 width,
						Constraint.RelativeToView(mainView, (layout, view) => view.Y + view.Height / 2.0f - GetCommentHeight(view) / 2.0f), // Middle - 1/2 height 
						Constraint.RelativeToView(mainView, (layout, view) => GetCommentHeight(view)),
						Constraint.RelativeToView(mainView, (layout, view) => GetCommentHeight(view)));
				}
				
				// show comment popup
				if (!viewModel.IsUploaded || (!string.IsNullOrEmpty(registration.Comment) && viewModel.IsUploaded))
				{
					mainView.GestureRecognizers.Add(new TapGestureRecognizer
					{
						Command = new Command(() =>
						{
							var subTitle = string.Format(Localization.AppResources.ViewerCommentsSubTitle,
								ActivityDefinitions.GetActivityTypeName(registration.ActivityType),
								GetInterval(registration.Start));

							var ib = new InputBoxDefinition(Localization.AppResources.ViewerCommentsLabel,
								subTitle,
								Localization.AppResources.Save,
								Localization.AppResources.Cancel,
								inputBoxText: registration.Comment,
								isMulitline: true);
							ib.PopupClosed += (s, eventArgs) =>
							{
								// The pressed button is recognised by its localized caption.
								// Cancel or any other close leaves the registration untouched.
								if (eventArgs.Button.Equals(Localization.AppResources.Save))
								{
									// The text is trimmed before saving, so whitespace-only input
									// is stored as an empty comment and hides the icon.
									var comment = eventArgs.Text.Trim();
									registration.Comment = comment;
									CommentChanged?.Invoke(this, registration);
									commentIcon.IsVisible = !string.IsNullOrWhiteSpace(comment);
									// Forces the constraints to be re-evaluated so the icon's new
									// visibility takes effect.
									InvalidateLayout();
								}
							};
							ib.Show();
						})
					});
				}
			}
		}

		private static object GetInterval(int startMs)
		{
			// Start is in milliseconds from the session start.
			return Models.Formatter.FormatTimeSpan(TimeSpan.FromMilliseconds(startMs));
		} 
		
		private View GetBox(ActivityType activityType)
		{
			var boxView = new BoxView()
			{
				Color = ActivityDefinitions.GetColor(activityType),
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.Fill,
			};

			// The frame's two-unit padding shows its background as a border around the coloured
			// box.
			var frame = new Frame()
			{
				Margin = LineMargin,
				HasShadow = false,
				CornerRadius = 0,
				Padding = 2,
				BackgroundColor = GetBorderColor(activityType),
				Content = boxView
			};
			return frame;
		}

		private Color GetBorderColor(ActivityType activityType)
		{
			switch (activityType)
			{
				case ActivityType.VentilationMaskOnRoom:
				case ActivityType.VentilationMaskHeadTilt:
				case ActivityType.VentilationMaskHeadTiltMonitorOnRoom:
				{
					// The three ventilation-mask types get a border in their own foreground colour
					// instead of the shared Gantt border colour.
					return StyleGuide.GetForeGround(activityType);
				}
				default:
				{
					return StyleGuide.GanttGraphBorderColor;
				}
			}
		}

		private double GetCommentHeight(View parentView)
		{
			// For example, a 30-unit-high view gives a 20-unit comment badge.
			return parentView.Height * 2 / 3f;
		}

		/// <summary>
		/// Maps time to pixels: Start 30000, width 600 and SessionEndTime 120000 give 150. Icons
		/// are then shifted left by half the row height. SessionEndTime is expected to be above
		/// zero.
		/// </summary>
		private double GetXOffset(View parent, int sessionEndTime, ActivityLayoutRegistrationViewModel registration)
		{
			var result = (registration.Start * parent.Width) / sessionEndTime;
			if (registration.IsPoint)
			{
				result -= (parent.Height / 2.0f);
			}
			return result;
		}

		private double GetWidth(View parent, int sessionEndTime, ActivityLayoutRegistrationViewModel registration)
		{
			if (registration.IsPoint)
			{
				return parent.Height - 2 * LineMarginDip;
			}

			if (registration.ActivityType == ActivityType.PostITRefLine)
			{
				// Reference lines are drawn as a fixed 4-unit-wide marker regardless of their
				// duration.
				return 4;
			}
			// Duration scaled to the row: Start 30000, Stop 60000, width 600 and SessionEndTime
			// 120000 give 150.
			return ((registration.Stop - registration.Start) * parent.Width) / sessionEndTime;
		}

		/// <summary>
		/// Builds a square rotated 45 degrees about its centre, with a one-unit border drawn by the
		/// frame's padding.
		/// </summary>
		private View GetDiamond()
		{
			var boxView = new BoxView()
			{
				HeightRequest = DiamondWidth,
				WidthRequest = DiamondWidth,
				VerticalOptions = LayoutOptions.Center,
				Color = StyleGuide.GanttGraphColor,
				Margin = 0,
			};

			var result = new Frame()
			{
				Margin = 0,
				HasShadow = false,
				CornerRadius = 0,
				Padding = 1,
				BackgroundColor = StyleGuide.GanttGraphBorderColor,
				Content = boxView,
				AnchorX = 0.5f,
				AnchorY = 0.5f,
				Rotation = 45
			};
			return result;
		}
	}
}
