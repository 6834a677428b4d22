/*
 * Mirrors the project held by the ProjectManager onto output ports, and lets input ports save,
 * close or load that project. Each process pass reads the manager's current project and assigns it
 * through the Project property, which moves the PropertyChanged subscription and refreshes the
 * nine outputs. Later property changes on the project update only the affected outputs, and
 * request another process pass only when a value actually differed. Values arriving on the SAVE,
 * CLOSE and LOAD inputs call the ProjectManager for the session named by SessionToUse, and are
 * ignored until a project has been picked up by a process pass.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.IO;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    class ProjectNode : AbstractNode
    {
        /// <summary>
        /// Used only to log a warning when a save or load path cannot be handled.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ProjectNode));

        public static readonly String NAME = "Project"._();
        /// <summary>
        /// Type identifier handed to the base constructor.
        /// </summary>
        public static readonly String PROJECT_TYPE = "__Project";

        /// <summary>
        /// Output ports stay null until AddDefaultPorts runs; each setOutput method returns false
        /// while its port is null.
        /// </summary>
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputBuild;
        private IGraphNodeOutputPort outputVersion;
        private IGraphNodeOutputPort outputVersionString;
        private IGraphNodeOutputPort outputState;
        private IGraphNodeOutputPort outputAuthor;
        private IGraphNodeOutputPort outputComment;
        private IGraphNodeOutputPort outputLastSaveDate;

        private IGraphNodeInputPort inputSave;
        private IGraphNodeInputPort inputClose;
        private IGraphNodeInputPort inputLoad;

        /// <summary>
        /// Filled in the constructor by casting the manager instance, so the cast throws if that
        /// instance is not a ProjectManager.
        /// </summary>
        ProjectManager ProjectManager;

        /// <summary>
        /// Backing field; AssignEvents works on it directly, bypassing the refresh logic in the
        /// property setter.
        /// </summary>
        private IProject project;
        private IProject Project
        {
            get { return project; }
            set
            {
                // Reassigning the same reference does nothing, so repeated process passes with an
                // unchanged project neither resubscribe nor rewrite outputs.
                if (project != value)
                {
                    if (project != null) project.PropertyChanged -= Project_PropertyChanged;
                    project = value;
                    if (project != null) project.PropertyChanged += Project_PropertyChanged;

                    // Runs for a null project as well, which clears every output to null.
                    setOutputID();
                    setOutputName();
                    setOutputBuild();
                    setOutputVersion();
                    setOutputVersionString();
                    setOutputState();
                    setOutputAuthor();
                    setOutputComment();
                    setOutputLastSaveDate();
                }
            }
        }

        /// <summary>
        /// Unlike the other setters this has no equality check, so it returns true whenever the
        /// port exists; callers in this class ignore that result.
        /// </summary>
        private bool setOutputID()
        {
            if (outputID == null) return false;
            outputID.Value = project?.ID;
            return true;
        }

        /// <summary>
        /// Returns true only when the port exists and the value differs, for example "A" to "B";
        /// the unchanged case returns false so the event handler can skip requesting processing.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (Object.Equals(outputName.Value, project?.ProjectData?.ProjectName)) return false;
            outputName.Value = project?.ProjectData?.ProjectName;
            return true;
        }

        private bool setOutputBuild()
        {
            if (outputBuild == null) return false;
            if (Object.Equals(outputBuild.Value, project?.ProjectData?.ProjectBuild)) return false;
            outputBuild.Value = project?.ProjectData?.ProjectBuild;
            return true;
        }

        private bool setOutputVersion()
        {
            if (outputVersion == null) return false;
            if (Object.Equals(outputVersion.Value, project?.ProjectData?.ProjectVersion)) return false;
            outputVersion.Value = project?.ProjectData?.ProjectVersion;
            return true;
        }

        private bool setOutputVersionString()
        {
            if (outputVersionString == null) return false;
            if (Object.Equals(outputVersionString.Value, project?.ProjectData?.ProjectVersionString)) return false;
            outputVersionString.Value = project?.ProjectData?.ProjectVersionString;
            return true;
        }

        /// <summary>
        /// Reads State from the project itself rather than from ProjectData.
        /// </summary>
        private bool setOutputState()
        {
            if (outputState == null) return false;
            if (Object.Equals(outputState.Value, project?.State)) return false;
            outputState.Value = project?.State;
            return true;
        }

        private bool setOutputAuthor()
        {
            if (outputAuthor == null) return false;
            if (Object.Equals(outputAuthor.Value, project?.ProjectData?.Author)) return false;
            outputAuthor.Value = project?.ProjectData?.Author;
            return true;
        }

        private bool setOutputComment()
        {
            if (outputComment == null) return false;
            if (Object.Equals(outputComment.Value, project?.ProjectData?.Comment)) return false;
            outputComment.Value = project?.ProjectData?.Comment;
            return true;
        }

        private bool setOutputLastSaveDate()
        {
            if (outputLastSaveDate == null) return false;
            if (Object.Equals(outputLastSaveDate.Value, project?.ProjectData?.LastSaveDate)) return false;
            outputLastSaveDate.Value = project?.ProjectData?.LastSaveDate;
            return true;
        }

        /// <summary>
        /// A value that converts to true saves under a temporary name; a false or non-convertible
        /// value falls through to the string check, so a path string can still be used.
        /// </summary>
        private void setInputSave()
        {
            if (Project == null) return;

            bool doSave;
            if (LumosTools.TryConvertToBool(inputSave?.Value, out doSave))
            {
                if (doSave)
                {
                    // Takes a temporary file name from the ResourceManager and turns it into a
                    // path relative to the project resource type before saving.
                    var tmpResource = ResourceManager.getInstance().getTempResourceFilename();
                    var tmpRelativeResource = FileDatasourceConstants.getRelativePath(EResourceType.PROJECT, tmpResource, false);
                    ProjectManager.saveProject(tmpRelativeResource, SessionToUse.Name);
                    return;
                }
            }

            // A string value is treated as a target path; a bare file name such as "a.prj" has an
            // empty directory part, for which Directory.Exists returns false, so nothing is saved.
            if (inputSave?.Value is String)
            {
                try
                {
                    var file = (String)inputSave?.Value;
                    if (Directory.Exists(Path.GetDirectoryName(file)))
                        ProjectManager.saveProject(file, SessionToUse.Name);
                }
                catch (Exception)
                {
                    // Also catches exceptions thrown by saveProject itself, which are logged with
                    // the same message.
                    log.Warn("Value isn't a valid path");
                }
            }
        }

        /// <summary>
        /// Closes only on a value that converts to true; a null conversion result or false leaves
        /// the project open.
        /// </summary>
        private void setInputClose()
        {
            if (Project == null) return;
            var boolValue = ConvertToBoolResult(inputClose?.Value);
            if (boolValue != null)
                if (boolValue.Value)
                    ProjectManager.closeProject(SessionToUse.Name);
        }

        private void setInputLoad()
        {
            // The file must already exist; exceptions from the check or the load are caught and
            // logged as a warning.
            if (Project == null) return;

            if (inputLoad?.Value is String)
            {
                try
                {
                    var file = (String)inputLoad?.Value;
                    if (File.Exists(file))
                        ProjectManager.loadProject(file, SessionToUse.Name);
                }
                catch (Exception)
                {
                    log.Warn("Value isn't a valid path");
                }
            }
        }

        /// <summary>
        /// Registers with the wrapper category; ports are created separately in AddDefaultPorts.
        /// </summary>
        public ProjectNode(GraphNodeID id) : base(id, PROJECT_TYPE, KnownCategories.WRAPPER)
        {
            Name = NAME;
            ProjectManager = (ProjectManager)ProjectManager.getInstance();
        }

        /// <summary>
        /// Until a process pass has set a project, AssignEvents has nothing to subscribe to and
        /// returns at once.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Each port is reused by name if it already exists, otherwise created; SingleOrDefault
        /// throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputSave = Inputs.SingleOrDefault(c => c.Name == "SAVE") ??
                        AddInputPort(null, "SAVE");
            inputSave.ShortName = "SAVE"._();
            inputSave.DefaultParameterType = typeof(Object);
            // Keeps any existing SAVE value and otherwise uses an empty string, so the input
            // starts non-null.
            inputSave.Value = inputSave.Value ?? String.Empty;
            inputSave.InputValueChanged += (sender, value) =>
            {
                setInputSave();
            };

            inputClose = Inputs.SingleOrDefault(c => c.Name == "CLOSE") ??
                        AddInputPort(null, "CLOSE");
            inputClose.ShortName = "CLOSE"._();
            inputClose.DefaultParameterType = typeof(Boolean);
            // CLOSE is boolean-typed and hidden from the parameter view.
            inputClose.ShowAsParameter = false;
            inputClose.InputValueChanged += (sender, value) =>
            {
                setInputClose();
            };

            inputLoad = Inputs.SingleOrDefault(c => c.Name == "LOAD") ??
                        AddInputPort(null, "LOAD");
            inputLoad.ShortName = "LOAD"._();
            // LOAD reacts only to string values; other types are ignored by setInputLoad.
            inputLoad.DefaultParameterType = typeof(Object);
            inputLoad.InputValueChanged += (sender, value) =>
            {
                setInputLoad();
            };

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ??
                        AddOutputPort(null, "ID");
            outputID.ShortName = "ID"._();

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ??
                        AddOutputPort(null, "Name");
            outputName.ShortName = "Name"._();

            outputBuild = Outputs.SingleOrDefault(c => c.Name == "Build") ??
                        AddOutputPort(null, "Build");
            outputBuild.ShortName = "Build"._();

            outputVersion = Outputs.SingleOrDefault(c => c.Name == "Version") ??
                        AddOutputPort(null, "Version");
            outputVersion.ShortName = "Version"._();

            outputVersionString = Outputs.SingleOrDefault(c => c.Name == "VersionString") ??
                        AddOutputPort(null, "VersionString");
            outputVersionString.ShortName = "Version String"._();

            outputState = Outputs.SingleOrDefault(c => c.Name == "State") ??
                        AddOutputPort(null, "State");
            outputState.ShortName = "State"._();

            outputAuthor = Outputs.SingleOrDefault(c => c.Name == "Author") ??
                        AddOutputPort(null, "Author");
            outputAuthor.ShortName = "Author"._();

            outputComment = Outputs.SingleOrDefault(c => c.Name == "Comment") ??
                        AddOutputPort(null, "Comment");
            outputComment.ShortName = "Comment"._();

            outputLastSaveDate = Outputs.SingleOrDefault(c => c.Name == "LastSaveDate") ??
                        AddOutputPort(null, "LastSaveDate");
            outputLastSaveDate.ShortName = "Last Save Date"._();
        }

        /// <summary>
        /// Base processing runs first; the Project setter then rewrites outputs only if the manager
        /// now holds a different project.
        /// </summary>
        protected override void processInternal(NodeProcessContext context)
        {
            base.processInternal(context);
            Project = ProjectManager.Project;
        }

        /// <summary>
        /// Drops the project subscription so a disposed node no longer receives property changes.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        #region events

        /// <summary>
        /// Unsubscribing first keeps at most one handler attached when register is true and this is
        /// called more than once.
        /// </summary>
        private void AssignEvents(bool register)
        {
            if (project == null) return;
            project.PropertyChanged -= Project_PropertyChanged;
            if (register) project.PropertyChanged += Project_PropertyChanged;
        }

        /// <summary>
        /// Uses |= rather than || so every setter runs even after an earlier one reported a change;
        /// for example, if only Author changed, the others return false, Author returns true, and
        /// one process request follows.
        /// </summary>
        private void Project_PropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            var valuesChanged = false;
            switch (args.PropertyName)
            {
                // nameof yields "ProjectData"; a replaced data object refreshes every data output
                // except ID and State.
                case nameof(project.ProjectData):
                    valuesChanged |= setOutputName();
                    valuesChanged |= setOutputBuild();
                    valuesChanged |= setOutputVersion();
                    valuesChanged |= setOutputVersionString();
                    valuesChanged |= setOutputAuthor();
                    valuesChanged |= setOutputComment();
                    valuesChanged |= setOutputLastSaveDate();
                    if (valuesChanged)
                        OnProcessRequested();
                    break;

                // Does the same refresh as the ProjectData case, since any of these values may
                // accompany a save.
                case "LastSaveDate":
                    valuesChanged |= setOutputName();
                    valuesChanged |= setOutputBuild();
                    valuesChanged |= setOutputVersion();
                    valuesChanged |= setOutputVersionString();
                    valuesChanged |= setOutputAuthor();
                    valuesChanged |= setOutputComment();
                    valuesChanged |= setOutputLastSaveDate();
                    if (valuesChanged)
                        OnProcessRequested();
                    break;

                // Only the State output is compared and written here.
                case nameof(project.State):
                    if (setOutputState())
                        OnProcessRequested();
                    break;

                case "ToDos":
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}
