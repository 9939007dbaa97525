/*
 * Holds the two flags behind the NeoBeat panel, whether the episode data was downloaded and
 * whether it was uploaded, both seeded from the session. Each setter raises change notifications
 * for the derived icon properties, so labels bound to them refresh.
 */
using Liveborn.Models;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat
{
	public class NeoBeatSectionViewModel : BindableObject
	{
		private bool _isUploaded;
		private bool _neoBeatDataDownloaded;

		public NeoBeatSectionViewModel(Session session)
		{
			IsUploaded = session.NeoBeapEpisodeUploaded;
			NeoBeatDataDownloaded = session.NeoBeapEpisodeDownloaded;
		}

		public bool IsUploaded
		{
			get
			{
				return _isUploaded;
			}
			set
			{
				_isUploaded = value;
				// IsUploaded itself is not announced; only the two icon properties derived from it
				// are.
				OnPropertyChanged(nameof(NeoBeatTransferIconSymbol));
				OnPropertyChanged(nameof(NeoBeatTransferIconFontFamily));
			}
		}

		/// <summary>
		/// Uses the same condition as NeoBeatTransferIconFontFamily, so the glyph and its font
		/// always match: cloud-upload once uploaded, phone otherwise.
		/// </summary>
		public string NeoBeatTransferIconSymbol => _isUploaded ? Zalrevel.NeoBeat.Forms.Icon.CloudUpload.Symbol.ToString() : Zalrevel.NeoBeat.Forms.Icon.Phone.Symbol.ToString();

		public string NeoBeatTransferIconFontFamily => _isUploaded ? Zalrevel.NeoBeat.Forms.Icon.CloudUpload.FontName : Zalrevel.NeoBeat.Forms.Icon.Phone.FontName;

		public bool NeoBeatDataDownloaded
		{
			get
			{
				return _neoBeatDataDownloaded;
			}
			set
			{
				_neoBeatDataDownloaded = value;
				OnPropertyChanged(nameof(NeoBeatDataDownloaded));
				OnPropertyChanged(nameof(NeoBeatTransferIconSymbol));
				OnPropertyChanged(nameof(NeoBeatTransferIconFontFamily));
			}
		}
	}
}
