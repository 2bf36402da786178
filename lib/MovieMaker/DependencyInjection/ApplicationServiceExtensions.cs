using System;
using System.Windows;

namespace MovieMaker.DependencyInjection
{
    /// <summary>
    /// Service locator: the start registers each service in the application's properties under
    /// its type.
    /// </summary>
    public static class ApplicationServiceExtensions
    {
        public static void AddService<T>(this Application app, T service)
        {
            app.Properties[typeof(T).FullName] = service;
        }

        public static T GetService<T>(this Application app)
        {
            return app?.Properties[typeof(T).FullName] is T service ? service : default(T);
        }
    }
}
