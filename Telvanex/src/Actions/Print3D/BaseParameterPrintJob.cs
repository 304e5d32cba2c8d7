using System;
using System.Collections.Generic;
using Telvanex.Classes.Models;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Base class for print jobs that are defined by parameters.
    /// </summary>
    public class BaseParameterPrintJob : PrintJobBase
    {
        protected readonly log4net.ILog logger;
        /// <summary>
        /// Stays false until a subclass has built its action from the parameters.
        /// </summary>
        public bool ParametersLoadSuccess = false;
        protected PrintingParametersModel printingParametersModel;

        /// <summary>
        /// A collection of names of all the parameters that are present in the loaded file.
        /// </summary>
        private readonly HashSet<string> parametersPresentInFile = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Names are compared ordinally and case-sensitively. Marking the same name twice keeps one
        /// entry.
        /// </summary>
        protected void MarkPresent(string parameterName)
        {
            parametersPresentInFile.Add(parameterName);
        }

        /// <summary>
        /// Returns true if the parameter was found in the file being loaded.
        /// </summary>
        public bool IsPresentInFile(string parameterName)
        {
            return parametersPresentInFile.Contains(parameterName);
        }

        /// <summary>
        /// All the parameters that were present in the loaded file.
        /// </summary>
        public IReadOnlyCollection<string> ParametersPresentInFile
        {
            // Returns the set itself, not a copy, so it reflects later MarkPresent calls.
            get { return parametersPresentInFile; }
        }

        public int VersionNumber = 1;

        public BaseParameterPrintJob(string sourceFilePath, string exportDirectory, ProcessTypeEnum prType, log4net.ILog logger)
        : base(sourceFilePath, exportDirectory, prType)
        {
            this.logger = logger;
        }

        /// <returns> A <see cref="PrintingParametersVM"/> based on the loaded parameters.</returns>
        public virtual PrintingParametersVM CreatePrintingParametersVM()
        {
            // Default view model with no parameters set.
            return new PrintingParametersVM { };
        }

        public override void FinalizeJob(DateTime printStart)
        { }
    }
}
