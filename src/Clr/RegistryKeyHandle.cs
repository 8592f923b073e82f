/*
 * Wraps a RegistryKey so it can sit in a using block: disposing the wrapper disposes the key
 * unless it is null, and GetKey returns the same key meanwhile.
 */
using System;
using Microsoft.Win32;

namespace Clr {
    internal class RegistryKeyHandle : IDisposable {
        private RegistryKey m_handle;

        public RegistryKeyHandle(RegistryKey key) {
            m_handle = key;
        }

        public RegistryKey GetKey() {
            return m_handle;
        }

        private void ReleaseHandle() {
            if(valid()) {
                m_handle.Dispose();
            }
        }

        private bool valid() {
            return m_handle != null;
        }

        /// <summary>
        /// A call with disposing false releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(disposing) {
                ReleaseHandle();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
