/*
 * Redirects image and icon resource lookups to replacement names taken from a
 * DDFLibImageReplacementMap built from the same resource manager. Existence checks consult the map
 * only when the manager did not find the requested name, and they report success only if the
 * replacement itself exists. Pre-load requests are renamed whenever the map has an entry, whether
 * or not the original exists. Anything the map cannot resolve is handed to the base interceptor.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource.Interceptor;

namespace org.symefen.lumos.Kernel.Resource
{
    internal class DDFLibIconReplacementInterceptor : AbstractResourceInterceptor
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<DDFLibIconReplacementInterceptor>();
        private readonly IResourceManager _manager;
        private readonly DDFLibImageReplacementMap _map;
        public override string Name {
            get {
                return typeof(DDFLibIconReplacementInterceptor).Name;
            }
        }

        public DDFLibIconReplacementInterceptor(IResourceManager manager)
        {
            if (manager == null) throw new System.ArgumentNullException("manager");
            _manager = manager;
            // The map reads and validates its CSV files once, here, so replacements added to the
            // resources later are not seen by this interceptor.
            _map = new DDFLibImageReplacementMap(manager);
        }

        /// <summary>
        /// Returns true with result true only when a mapped replacement exists. Otherwise it defers
        /// to the base, whose out value overwrites the false set above.
        /// </summary>
        public override bool InterceptExistsResource(EResourceDataType type, string name, bool managerResult, out bool result)
        {

            result = false;
          
            // When the manager already found the name, the map is not consulted and the base is
            // skipped as well.
            if (managerResult)
                return false;

            if (type == EResourceDataType.IMG)
            {
                
                string fixedName = _map.GetImage(name);


                if (fixedName != null)
                {

                    result = _manager.existsResource(type, fixedName);
                    // If the replacement does not exist, the type no longer matches the ICO
                    // branch, so control reaches the base call.
                    if (result) return true;
                }

            }
            if (type == EResourceDataType.ICO)
            {

                string fixedName = _map.GetIcon(name);


                if (fixedName != null)
                {

                    result = _manager.existsResource(type, fixedName);
                    if (result) return true;
                }
            }

            return base.InterceptExistsResource(type, name, managerResult, out result);
        }

        /// <summary>
        /// Only the name is ever rewritten; newSource always leaves this method as the incoming
        /// source unless the base changes it.
        /// </summary>
        public override bool InterceptPreLoadResource(
           EResourceDataType type,
            string name,
            EResourceSource source,
            out string newName,
            out EResourceSource newSource)
        {

            newSource = source;
            newName = name;

            if (type == EResourceDataType.IMG)
            {

                string fixedName = _map.GetImage(name);

                if (fixedName != null)
                {
                    // Returning true tells the caller to load fixedName instead of the requested
                    // name.
                    newName = fixedName;
                    return true;
                }

            }
            if (type == EResourceDataType.ICO)
            {

                string fixedName = _map.GetIcon(name);

                if (fixedName != null)
                {
                    newName = fixedName;
                    return true;
                }
            }


          
            return base.InterceptPreLoadResource(type, name, source, out newName, out newSource);
        }



    }
}
