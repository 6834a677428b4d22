using System;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when an item can't be loaded from its saved tree.
    /// </summary>
    [Serializable]
    public class ItemLoadException : Exception {
        /// <summary>
        /// Prefix of RootCause when a DDF file is missing; the file name follows.
        /// </summary>
        public const string MISSING_DDF_CAUSE = "Missing DDF: ";

        public ItemLoadException(string message) : base(message) {
            ErrorType = EErrorType.ERROR;
        }

        public ItemLoadException(string message, Exception innerException) : base(message, innerException) {
            ErrorType = EErrorType.ERROR;
        }

        public string ErrorMessage {
            get { return Message; }
        }

        public EErrorType ErrorType { get; set; }

        /// <summary>
        /// What caused the error, e.g. MISSING_DDF_CAUSE and the file name.
        /// </summary>
        public string RootCause { get; set; }

        /// <summary>
        /// The value "what" is missing to load an item of type "item".
        /// </summary>
        public static ItemLoadException UnableToLoad(string what, string item) {
            return new ItemLoadException(string.Format("Unable to load {0} of {1}.", what, item));
        }

        /// <summary>
        /// The value "what" is missing to load an item of type "item" in "where".
        /// </summary>
        public static ItemLoadException UnableToLoadIn(string what, string item, string where) {
            return new ItemLoadException(string.Format("Unable to load {0} of {1} in {2}.", what, item, where));
        }
    }
}
