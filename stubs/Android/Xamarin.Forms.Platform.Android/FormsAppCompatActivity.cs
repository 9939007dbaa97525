// Stands in for Xamarin.Forms' FormsAppCompatActivity: hosts the Application and tells which page is shown.
using System;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private Application _application;
        private bool _resumed;
        private bool _checkPosted;

        /// <summary>
        /// Raised on the main thread when another page comes to the front.
        /// </summary>
        public event EventHandler<Page> PageShown;

        /// <summary>
        /// The page in front: the top modal page, else the current page of the main page's containers.
        /// </summary>
        public Page ShownPage { get; private set; }

        protected void LoadApplication(Application application)
        {
            _application = application;
            Track(application);
            application.DescendantAdded += (s, e) => Track(e.Element);
            application.PropertyChanged += (s, e) => PostCheck();
            application.ModalPushed += (s, e) =>
            {
                Track(e.Modal);
                PostCheck();
            };
            application.ModalPopped += (s, e) => PostCheck();
            PostCheck();
        }

        protected override void OnStart()
        {
            base.OnStart();
            _application?.SendStart();
        }

        protected override void OnResume()
        {
            base.OnResume();
            _resumed = true;
            PostCheck();
        }

        /// <summary>
        /// Pages and views under the element get a platform, so alerts are shown and layouts measure
        /// and place their children; pages are watched for a change of their current page.
        /// </summary>
        private void Track(Element element)
        {
            foreach (var visual in element.Descendants().Prepend(element).OfType<VisualElement>().Where(p => !p.IsPlatformEnabled))
            {
                visual.IsPlatformEnabled = true;
                if (visual is Page)
                    visual.PropertyChanged += OnPagePropertyChanged;
            }
        }

        private void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPage")
                PostCheck();
        }

        private void PostCheck()
        {
            if (_checkPosted)
                return;
            _checkPosted = true;
            Looper.MainLooper.Post(CheckShownPage);
        }

        private void CheckShownPage()
        {
            _checkPosted = false;
            var page = _application.MainPage?.Navigation.ModalStack.LastOrDefault() ?? _application.MainPage;
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
                page = container.CurrentPage;
            if (!_resumed || page == ShownPage)
                return;

            ShownPage?.SendDisappearing();
            ShownPage = page;
            // Android's renderers give the pages the screen's size; here the main page is laid out
            // at that size, which sizes the page in front and its layouts.
            _application.MainPage?.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            _application.MainPage?.ForceLayout();
            page?.SendAppearing();
            PageShown?.Invoke(this, page);
        }
    }
}
