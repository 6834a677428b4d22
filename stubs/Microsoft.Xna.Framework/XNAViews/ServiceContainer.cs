// Stand-in for the XNA WinForms helper ServiceContainer (org.symefen.lumos.XNAViews): a service provider filled by type.
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.XNAViews
{
    public class ServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService<T>(T service)
        {
            services.Add(typeof(T), service);
        }

        public object GetService(Type serviceType)
        {
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }
    }
}
