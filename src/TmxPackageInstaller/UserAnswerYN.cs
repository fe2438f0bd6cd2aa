/*
 * Yes/no/cancel answers and the callback type that asks the user for one.
 */
namespace TmxPackageInstaller
{
    public enum UserAnswerYN
    {
        /// <summary>
        /// First member, value zero, so an unassigned answer defaults to it.
        /// </summary>
        Undefined,
        Yes,
        No,
        Cancel
    }

    public delegate UserAnswerYN UserPromptEventYN(string message);
}
