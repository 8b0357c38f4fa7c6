/*
 * Keeps one native Cryptolib2 context per connection, keyed by the connection's Id, and records
 * the elliptic curve set on each. GetOrCreateContext must run before SetCurve for a connection,
 * because SetCurve ignores handles it did not hand out. DeleteContext releases the native context
 * and clears both maps. The maps are static, so every caller in the process shares them.
 */
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Security.Cryptolib_2;
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections.Generic;

namespace Valvavan.SDK.Communication.Security
{
    internal static class EncryptionContext
    {
        private static readonly Dictionary<string, IntPtr> _contexts = new Dictionary<string, IntPtr>();
        /// <summary>
        /// Keyed by native handle. A null curve means the context exists but SetCurve has not been
        /// called on it yet.
        /// </summary>
        private static readonly Dictionary<IntPtr, Curve?> _contextCurves = new Dictionary<IntPtr, Curve?>();

        public static IntPtr GetOrCreateContext(IConnectionController connectionController)
        {
            if (!_contexts.TryGetValue(connectionController.Id, out IntPtr context))
            {
                // The packet size is fixed when the context is opened; later calls for the same Id
                // return the existing context unchanged.
                context = Cryptolib2.OpenContext(connectionController.ExchangePacketSize);
                _contexts.Add(connectionController.Id, context);
                _contextCurves.Add(context, null);

                return context;
            }
            return context;
        }

        public static IntPtr GetContext(IConnectionController connectionController)
        {
            _contexts.TryGetValue(connectionController.Id, out IntPtr context);
            // Returns IntPtr.Zero when the connection has no context, since TryGetValue leaves the
            // out value at its default.
            return context;
        }

        public static Curve? GetContextCurve(IntPtr context)
        {
            _contextCurves.TryGetValue(context, out Curve? curve);
            return curve;
        }

        public static void SetCurve(IntPtr context, Curve eccCurve)
        {
            // ContainsValue scans every stored handle. For an unknown handle, neither the native
            // context nor the map changes.
            if (_contexts.ContainsValue(context))
            {
                Cryptolib2.SetCurve(context, eccCurve);
                _contextCurves[context] = eccCurve;
            }
        }

        public static void DeleteContext(IConnectionController connectionController)
        {
            if (_contexts.TryGetValue(connectionController.Id, out IntPtr context))
            {
                Cryptolib2.DeleteContext(context);
                _contexts.Remove(connectionController.Id);
                _contextCurves.Remove(context);
            }
        }
    }
}
