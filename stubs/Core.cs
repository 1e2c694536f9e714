// Stand-in for the platform's core library (FendaVia.Em2s): its service provider, application and
// web service host contracts, and the small helpers that the module calls.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s
{
    public interface IServiceProvider
    {
        /// <summary>Gets the registered service; throws when there is none.</summary>
        T GetService<T>() where T : notnull;

        /// <summary>Gets the registered service, or null when there is none.</summary>
        T? TryGetService<T>();
    }

    public interface IApplication : IServiceProvider
    {
    }

    /// <summary>
    /// Stand-in application over the gateway's services.
    /// </summary>
    public class ServiceProviderApplication : IApplication
    {
        private readonly System.IServiceProvider services;

        public ServiceProviderApplication(System.IServiceProvider services)
        {
            this.services = services;
        }

        public T GetService<T>() where T : notnull => services.GetRequiredService<T>();

        public T? TryGetService<T>() => services.GetService<T>();
    }

    public interface IWebServiceHost : IDisposable
    {
        ReadOnlyCollection<Uri> Addresses { get; }

        void Start();

        void Stop();
    }

    public interface IWebServiceFactory
    {
        object Create(IApplication application);
    }

    public interface IWebServiceHostFactory
    {
        IWebServiceHost Create(object service);
    }

    public static class GuardExtensions
    {
        public static void IsNotNull(this object? value) => ArgumentNullException.ThrowIfNull(value);
    }

    public static class AsyncHelper
    {
        public static T RunSynchronously<T>(Func<Task<T>> function) => Task.Run(function).GetAwaiter().GetResult();
    }

    public sealed class LocalizableString
    {
        private readonly string text;

        private LocalizableString(string text)
        {
            this.text = text;
        }

        public static LocalizableString FromString(string value) => new(value);

        public static LocalizableString FromFormatInvariantCulture(string format, params object[] args) =>
            new(string.Format(CultureInfo.InvariantCulture, format, args));

        public override string ToString() => text;
    }
}
