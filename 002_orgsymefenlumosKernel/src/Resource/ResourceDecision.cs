using System;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// A question about a resource that the user has to decide when a project is loaded, e.g.
    /// whether the project's or the stored copy is used.
    /// </summary>
    [Serializable]
    public class ResourceDecision {
        public ResourceDecision(ResourceReference resource, string question) {
            Resource = resource;
            Question = question;
        }

        public ResourceReference Resource { get; private set; }
        public string Question { get; private set; }
        /// <summary>
        /// The source chosen by the user, null while undecided.
        /// </summary>
        public EResourceSource? Decision { get; set; }
    }
}
