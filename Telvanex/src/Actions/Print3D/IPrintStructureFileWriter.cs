using Telvanex.Classes;
using Telvanex.ProjectViewer;

namespace Telvanex.Actions.Print3D
{
	/// <summary>
	/// Writes a print structure file
	/// </summary>
	public interface IPrintStructureFileWriter
	{
		/// <summary>
		/// Write a print structure file
		/// </summary>
		/// <param name="printStructure">Structure to write</param>
		/// <param name="path">Target path</param>
		/// <param name="processType"></param>
		void Write(PrintStructure printStructure, string path, ProcessTypeEnum processType);
	}
}
