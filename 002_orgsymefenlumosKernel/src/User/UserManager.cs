/*
 * Singleton project manager for users. It hooks into the manager lifecycle and the project load,
 * close and save sequence, asks to be loaded after containers, and declares the naming and
 * resource managers as dependencies. Loading only sets the progress message, and closing and
 * saving do nothing. Dirty always reports false, so there is never anything unsaved. It also
 * offers a helper that turns a string into a repeatedly applied SHA-256 digest encoded as Base64.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using org.symefen.lumos.Kernel.Input;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.User {
    public sealed class UserManager : AbstractManagerAndService, ILumosProjectManager {
        private static readonly UserManager instance = new UserManager();

        private UserManager() { }

        public static UserManager getInstance() {
            return instance;
        }

        void IManager.initialize() {
            initializeManager();
        }

        void IManager.shutdown() {
            shutdownManager();
        }

        ELoadTime ILumosProjectManager.LoadTime {
            get { return ELoadTime.AFTER_CONTAINERS; }
        }

        public bool Dirty {
            get { return false; }
        }

        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time) {
            context.ActualMessage = "Loading Users";
        }

        void ILumosProjectManager.closeProject(LumosIOContext context) {

        }

        void ILumosProjectManager.saveProject(LumosIOContext context) {
            
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies {
            get {
                var ret = new List<Type>();

                ret.Add(typeof (NamingManager));
                ret.Add(typeof (ResourceManager));

                return ret.AsReadOnly();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, then feeds each digest back in, for 50 SHA-256 passes in all.
        /// The final 32-byte digest becomes a 44-character Base64 string. A null value makes
        /// GetBytes throw.
        /// </summary>
        public string SHA256String(string value) {
            var byteValue = Encoding.UTF8.GetBytes(value);

            byte[] byteHash = byteValue;
            using (var sha265 = SHA256.Create()) {
                for (int i = 0; i < 50; i++)
                    byteHash = sha265.ComputeHash(byteHash);
            }

            var stringHash = Convert.ToBase64String(byteHash);
            return stringHash;
        }
    }
}
