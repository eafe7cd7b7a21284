/*
 * Wraps another IMsiRegistrationProbe and records a text naming each call and its arguments before
 * passing the call through. Another thread can read that text through LastCall while the call is
 * still running. A caller that gives up waiting can therefore report which call it was stuck in.
 */
using System.Collections.Generic;

namespace UiPath.Connected.InstallDiagnostics
{
    internal sealed class TracingProbe : IMsiRegistrationProbe
    {
        private readonly IMsiRegistrationProbe _inner;
        /// <summary>
        /// Volatile, so a read from another thread sees the latest write; it holds this placeholder
        /// until the first call.
        /// </summary>
        private volatile string _lastCall = "(no call yet)";

        public TracingProbe(IMsiRegistrationProbe inner)
        {
            _inner = inner;
        }

        public string LastCall => _lastCall;

        public string Identity => Trace("Identity", () => _inner.Identity);

        public IReadOnlyList<string> RelatedProducts(string upgradeCode) =>
            Trace($"MsiEnumRelatedProducts({upgradeCode})", () => _inner.RelatedProducts(upgradeCode));

        public int ProductState(string productCode) =>
            Trace($"MsiQueryProductState({productCode})", () => _inner.ProductState(productCode));

        public string ProductInfo(string productCode, string property) =>
            Trace($"MsiGetProductInfo({productCode}, {property})", () => _inner.ProductInfo(productCode, property));

        public KeyState Key(string key) =>
            Trace($"open {key}", () => _inner.Key(key));

        public IReadOnlyList<string> SubKeyNames(string key) =>
            Trace($"subkeys of {key}", () => _inner.SubKeyNames(key));

        public IReadOnlyList<string> ValueNames(string key) =>
            Trace($"values of {key}", () => _inner.ValueNames(key));

        public string Value(string key, string name) =>
            Trace($"value {key}\\{name}", () => _inner.Value(key, name));

        private T Trace<T>(string call, System.Func<T> run)
        {
            // Record the call before driving into the native layer: the whole point is to
            // learn what blocks when something hangs.
            _lastCall = call;
            // The record is made even if run throws, so a failure is also reported with the call
            // that raised it.
            return run();
        }
    }
}
