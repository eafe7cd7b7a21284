/*
 * Resolves a service by type and casts it to T, throwing an ArgumentException carrying the type's
 * full name when nothing is registered or the object is not a T.
 */
using System;

namespace UiPath.Updater.Core.Microsoft
{
    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider) where T : class
        {
            var requestedType = typeof(T);
            T typedTypeFromResolver = serviceProvider.GetService(requestedType) as T;
            if (typedTypeFromResolver == null)
            {
                throw new ArgumentException(requestedType.FullName);
            }
            return typedTypeFromResolver;
        }
    }
}
