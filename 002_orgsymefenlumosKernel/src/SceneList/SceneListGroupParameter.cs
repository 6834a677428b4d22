using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// A parameter of a scene list group or its configuration.
    /// </summary>
    [Serializable]
    public class SceneListGroupParameter : GenericParameter
    {
        /// <summary>
        /// The list whose start (stop) starts (stops) the group.
        /// </summary>
        public const string MASTER_START_SCENELIST = "MasterStartScenelist";
        public const string MASTER_STOP_SCENELIST = "MasterStopScenelist";

        public SceneListGroupParameter(string name, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type, options, enumValues)
        {
        }

        public SceneListGroupParameter(string name, Type type, string displayName, object[] enumValues)
            : this(name, type, default(EGenericParameterOptions), enumValues)
        {
            DisplayName = displayName;
        }

        public SceneListGroupParameter(string name, Type type, string displayName, ParameterCategory category)
            : this(name, type)
        {
            DisplayName = displayName;
            Category = category;
        }

        public ParameterCategory Category { get; private set; }

        /// <summary>
        /// Rule by which a group picks its scene lists by itself: by Number range (Min..Max, both
        /// inclusive), by Text in the name, or by a Property type used in a scene. Type NO
        /// turns it off. A group takes a changed copy to apply a new rule.
        /// </summary>
        [Serializable]
        public class ScenelistGroupIntelligentSettings
        {
            public ESceneListIntelligent Type { get; set; }

            public uint Min { get; set; }

            public uint Max { get; set; }

            public string Text { get; set; }

            public List<EPropertyType> Propertys { get; set; } = new List<EPropertyType>();
        }
    }
}
