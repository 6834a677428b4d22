namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Creates project to-dos.
    /// </summary>
    public static class ProjectTodoFactory
    {
        /// <summary>
        /// A to-do for content an older project file could not carry over. Its ID comes from its
        /// name, so loading the same project again does not add it twice.
        /// </summary>
        public static ProjectToDo CreateMigrationTodo(string name, string description)
        {
            return new ProjectToDo("Migration: " + name, name, description);
        }
    }
}
