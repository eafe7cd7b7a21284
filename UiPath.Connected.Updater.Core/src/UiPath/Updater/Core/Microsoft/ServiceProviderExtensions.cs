/*
 * Wraps IServiceProvider.GetService with a cast to T, throwing ArgumentException with T's full
 * name when the result is null or not a T.
 */
using System;

namespace UiPath.Updater.Core.Microsoft
{
    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider)
            where T : class
        {
            var t = typeof (T);
            var service = serviceProvider.GetService(t) as T;
            if (service == null)
                throw new ArgumentException(t.FullName);

            return service;
        }
    }
}
