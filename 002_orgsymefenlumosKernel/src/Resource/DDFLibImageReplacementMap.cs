/*
 * Builds two lookup tables, one for icons and one for images, from the internal DDF resources
 * icons.csv and images.csv. The constructor parses each file into a key-to-candidates table,
 * keeping the last line for a repeated key. It then keeps, per key, the alphabetically first
 * candidate that the manager reports as existing for that data type. A scratch dictionary is
 * shared between the two passes and cleared in between. Lookups return the chosen replacement, or
 * null for names without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Resource
{
    internal class DDFLibImageReplacementMap
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<DDFLibImageReplacementMap>();
        private static readonly LumosResourceMetadata ICON_FILE = new LumosResourceMetadata("icons.csv", ELumosResourceType.DDF);
        private static readonly LumosResourceMetadata IMAGES_FILE = new LumosResourceMetadata("images.csv", ELumosResourceType.DDF);

        
        private readonly IResourceManager _manager;
        private readonly Dictionary<string, string> _iconMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _imageMap = new Dictionary<string, string>();

        public DDFLibImageReplacementMap(IResourceManager manager)
        {
            if (manager == null) throw new ArgumentNullException("manager");
            _manager = manager;
            var source = new Dictionary<string, string[]>();
            LumosResource iconFile = manager.loadResource(EResourceAccess.INTERNAL, EResourceType.DDF, ICON_FILE);

            if (iconFile != null && iconFile.RawData != null)
                ReadFile(iconFile.RawData, source);

            TestSourceFilesAndCopyToTarget(source, _iconMap, EResourceDataType.ICO, manager);

            // The clear is needed because ReadFile is skipped when images.csv is missing; without
            // it, icon entries would be validated and copied into the image map.
            source.Clear();

            LumosResource imageFile = manager.loadResource(EResourceAccess.INTERNAL, EResourceType.DDF, IMAGES_FILE);

            if (imageFile != null && imageFile.RawData != null)
                ReadFile(imageFile.RawData, source);

            TestSourceFilesAndCopyToTarget(source, _imageMap, EResourceDataType.IMG, manager);
        }

        public int IconCount {
            get { return _iconMap.Count; }
        }

        public string GetIcon(string icon) {
            if (icon == null) throw new ArgumentNullException("icon");
            // Null is passed as the fallback, which the interceptor reads as "no replacement".
            return _iconMap.TryGetWithDefault(icon, (string)null);
        }

        public int ImageCount {
            get { return _imageMap.Count; }
        }

        public string GetImage(string image) {
            if (image == null) throw new ArgumentNullException("image");
            return _imageMap.TryGetWithDefault(image, (string)null);
        }

        /// <summary>
        /// Each line is split on '|': the first field is the key and the remaining fields are
        /// candidates, with quotes and then whitespace trimmed. For example,
        /// "a.png"|"b.png"|"c.png" gives a.png -&gt; [b.png, c.png].
        /// </summary>
        private static void ReadFile(byte[] data, Dictionary<string, string[]> source) {
            if (data == null || source == null)
                return;

            source.Clear();

            using (var reader = new StreamReader(data.ToMS())) {
                
                string line;
            
                while ((line = reader.ReadLine()) != null) {
                    
                    string[] parts = line.Split('|');

                    // Lines without a '|', including blank lines, carry no candidate and are
                    // skipped.
                    if (parts.Length < 2)
                        continue;

                    string key = parts[0].Trim('"').Trim();

                    source[key] = parts.Skip(1).Select(c => c.Trim('"').Trim()).ToArray();   

                }
                
            }
        }


        /// <summary>
        /// A key whose candidates all fail existsResource is not added, so lookups for it return
        /// null. For example, if [z.png, b.png] both exist, b.png is stored and a warning lists
        /// both.
        /// </summary>
        private static void TestSourceFilesAndCopyToTarget(Dictionary<string, string[]> source, Dictionary<string, string> target,
                                                    EResourceDataType type, IResourceManager manager) {
            

            if (source.Empty() || manager == null || target == null)
                return;

            foreach (var map in source) {



                // Sorting with the default string ordering makes the choice among several existing
                // candidates repeatable, independent of their order in the file.
                var valid = map.Value.Where(c => manager.existsResource(type, c)).OrderBy(c => c).ToList();

                


                if (valid.Count > 0)
                    target[map.Key] = valid[0];
            

                if (valid.Count > 1)
                    log.Warn("There are multiple Values for Key {0}/{1}: {2}. Maybe wrong target Image is taken.",
                        type, map.Key, valid.Implode('|'));
                

            }

  
        }
    }
}
