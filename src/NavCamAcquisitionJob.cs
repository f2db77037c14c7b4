/*
 * Describes a job that acquires one navigation camera image using the microscope; each instance
 * gets a fresh Guid and a fixed display name, and it requests no data space.
 */
using System;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Acquires a navigation camera image
    /// </summary>
    public class NavCamAcquisitionJob : IJob
    {
        public NavCamAcquisitionJob()
        {
            Guid = Guid.NewGuid();
            DisplayName = "Acquire NavCam Image";
            DataSpaceNeeded = 0;
        }

        public string DisplayName { get; private set; }
        public Guid Guid { get; private set; }
        public bool UsesMicroscope
        {
            get { return true; }
        }

        public long DataSpaceNeeded { get; private set; }
    }
}
