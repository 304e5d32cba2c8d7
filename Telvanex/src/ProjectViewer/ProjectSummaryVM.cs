/*
 * Holds one shared set of project-wide measurement settings: spring constant, sensitivity, room
 * conditions, cantilever geometry, identity strings and tuning medium. Setting Medium notifies for
 * that property alone, SetSpringConstant notifies for every property, and other setters raise no
 * notice.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer{
    public class ProjectSummaryVM : INotifyPropertyChanged, IAnalysisParameters, ICantileverProperties
    {
        /// <summary>
        /// Built on the first read, and later reads return that same object.
        /// </summary>
        public static ProjectSummaryVM Instance 
        {
            get 
            {
                if (instance == null) 
                { 
                    instance = new ProjectSummaryVM(); 
                }
                return instance;
            }
        }

        public SpringConstant? ProjSpringConst { get; set; }
        public Sensitivity? ProjSensitivity { get; set; }

        public Temperature? RoomTemperature { get; set; }
        public Pressure? RoomPressure { get; set; }
        public Length? CantileverWidth { get; set; }
        public Length? CantileverLength { get; set; }

        public string Type { get; set; }
        public string SerialNumber { get; set; }
        public TuningEnvironment Medium { get { return medium; }
            set { medium = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Medium))); } }

        public ProjectItemInfo SpringConstantSource { get; private set; }

        /// <summary>
        /// The value is read as newtons per meter. A null value keeps the earlier spring constant
        /// but still replaces the source.
        /// </summary>
        internal void SetSpringConstant(double? r, ProjectItemInfo springConstantSource)
        {
            if (r.HasValue)
            {
                ProjSpringConst = SpringConstant.FromNewtonPerMeter(r.Value);
            }
            SpringConstantSource = springConstantSource;

            // An empty property name tells listeners that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
        }

       

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private ProjectSummaryVM()
        {
            CantileverWidth = Length.FromMicrometer(36);
            CantileverLength = Length.FromMicrometer(200);

            RoomTemperature = Temperature.FromKelvin(295);
            RoomPressure = Pressure.FromMillibar(1015);

            Medium = TuningEnvironment.Air;
            Type = string.Empty;
            SerialNumber = string.Empty;
        }

        private static ProjectSummaryVM instance;
        TuningEnvironment medium;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
