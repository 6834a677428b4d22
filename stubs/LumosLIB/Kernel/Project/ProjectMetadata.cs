// Stand-in for the maker's shared library (LumosLIB): name and description of a project.
using System;

namespace LumosLIB.Kernel.Project
{
    [Serializable]
    public sealed class ProjectMetadata
    {
        public ProjectMetadata(string projectName, string author, string comment)
        {
            ProjectName = projectName;
            Author = author;
            Comment = comment;
        }

        public string ProjectName { get; set; }

        public string Author { get; set; }

        public string Comment { get; set; }

        public DateTime LastSaveDate { get; set; }

        /// <summary>
        /// Version of the project, set by its author.
        /// </summary>
        public int ProjectVersion { get; set; } = 1;

        /// <summary>
        /// Counts the saves of the project.
        /// </summary>
        public int ProjectBuild { get; set; }

        public string ProjectVersionString => ProjectVersion + "." + ProjectBuild;

        /// <summary>
        /// Marks the project as saved now: the next build, saved at this time.
        /// </summary>
        public void updateToSave()
        {
            ProjectBuild++;
            LastSaveDate = DateTime.Now;
        }

        public override string ToString()
        {
            return ProjectName;
        }
    }
}
