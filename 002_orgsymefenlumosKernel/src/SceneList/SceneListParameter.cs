/*
 * Describes one setting of a scene list for the generic parameter system. Every constructor chains
 * down to the first one, which hands name, type, options and allowed enum values to
 * GenericParameter and then sets the display name. The overloads that take a category set it on
 * top of that.
 */
using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// A parameter of a scene list or its configuration. Name is the key getParameter and
    /// setParameter use; the constants are display names.
    /// </summary>
    [Serializable]
    public class SceneListParameter : GenericParameter
    {
        /// <summary>
        /// Display texts: the ones before the Cue entries label settings of the list itself, the
        /// Cue ones label settings of a single cue.
        /// </summary>
        public const string PARA_SCENELIST_NUMBER = "Number";
        public const string GOBACK_TIME = "Go Back Time";
        public const string GOTO_TIME = "Go To Time";
        public const string RELEASE_TIME = "Release Time";
        public const string BEAT_SOURCE = "Beat Source";
        public const string SCENE_ACTIVE = "Cue Active";
        public const string SCENE_AUTO_PREPARE = "Cue Autoprepare";
        public const string SCENE_COMMENT = "Cue Comment";
        public const string SCENE_DELAY_TIME = "Cue Delay Time";
        public const string SCENE_DELAY_DOWN_TIME = "Cue Delay Down Time";
        public const string SCENE_FADE_TIME = "Cue Fade Time";
        public const string SCENE_FADE_DOWN_TIME = "Cue Fade Down Time";
        public const string SCENE_NAME = "Cue Name";
        public const string SCENE_TAKE_FADES = "Cue Take Fades";
        public const string SCENE_TRIGGER = "Cue Trigger";
        public const string SCENE_TRIGGER_VALUE = "Cue Trigger Value";

        /// <summary>
        /// Because of params, a call without options or enum values gets the default options and an
        /// empty enum value array.
        /// </summary>
        public SceneListParameter(string name, string displayName, Type type, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : base(name, type, options, enumValues)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// For callers that already hold the enum values as an array and give no options; it only
        /// fills in the default options.
        /// </summary>
        public SceneListParameter(string name, string displayName, Type type, object[] enumValues)
            : this(name, displayName, type, default(EGenericParameterOptions), enumValues)
        {
        }

        /// <summary>
        /// Category is set after the chained constructor has set name, type, options and display
        /// name.
        /// </summary>
        public SceneListParameter(string name, string displayName, Type type, ParameterCategory category, EGenericParameterOptions options = default(EGenericParameterOptions), params object[] enumValues)
            : this(name, displayName, type, options, enumValues)
        {
            Category = category;
        }

        /// <summary>
        /// Array form of the category overload, with default options filled in.
        /// </summary>
        public SceneListParameter(string name, string displayName, Type type, ParameterCategory category, object[] enumValues)
            : this(name, displayName, type, category, default(EGenericParameterOptions), enumValues)
        {
        }

        /// <summary>
        /// The group the GUI shows the parameter in; null for the list's own settings.
        /// </summary>
        public ParameterCategory Category { get; private set; }
    }
}
