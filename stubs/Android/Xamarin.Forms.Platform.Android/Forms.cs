// Stands in for Xamarin.Forms' Android start-up: Forms.Init and FormsMaterial.Init.
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static readonly object _lock = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Installs the platform services (main looper, timers, named sizes), the system styles and
        /// the alert and action-sheet dialogs, once; activity and bundle may be null off-device.
        /// Each call with an activity registers the renderers of the loaded assemblies and the
        /// dependencies of the activity's assembly.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            lock (_lock)
            {
                if (!IsInitialized)
                {
                    Device.PlatformServices = new AndroidPlatformServices();
                    Device.SetIdiom(TargetIdiom.Phone);
                    Device.Info = new AndroidDeviceInfo();
                    DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
                    PopupManager.Subscribe();
                    IsInitialized = true;
                }
                PopupManager.Context = activity ?? PopupManager.Context;
                if (activity != null)
                {
                    Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
                    RegisterDependencies(activity.GetType().Assembly);
                }
            }
        }

        /// <summary>
        /// The app's own [assembly: Dependency] classes answer for their interfaces, whatever an
        /// earlier lookup in this process found before the app's assembly was loaded.
        /// </summary>
        private static void RegisterDependencies(Assembly assembly)
        {
            var register = typeof(DependencyService).GetMethods().Single(m => m.Name == nameof(DependencyService.Register) && m.GetGenericArguments().Length == 2);
            foreach (var attribute in assembly.CustomAttributes.Where(a => a.AttributeType == typeof(DependencyAttribute)))
            {
                var implementor = (System.Type)attribute.ConstructorArguments[0].Value;
                foreach (var service in implementor.GetInterfaces().Append(implementor))
                    register.MakeGenericMethod(service, implementor).Invoke(null, null);
            }
        }
    }

    public static class FormsMaterial
    {
        /// <summary>
        /// Material renderers have nothing to set up here: pages have no renderers.
        /// </summary>
        public static void Init(Context context, Bundle bundle)
        {
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(System.Type handler, System.Type target) : base(handler, target)
        {
        }
    }
}
