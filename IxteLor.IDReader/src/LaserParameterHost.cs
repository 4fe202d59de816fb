using System;

namespace IxteLor.IDReader
{
  internal class LaserParameterHost : ParameterHost<LaserParameters>
  {
    private readonly UserFlagsParameterHost userFlagsInterface;

    internal LaserParameterHost(IDReaderFX2Interface controlInterface, UserFlagsParameterHost userFlagsInterface,
      uint offset)
      : base(controlInterface, offset, LaserParameters.ByteCount)
    {
      this.userFlagsInterface = userFlagsInterface;
    }

    /// <summary>
    /// Pushes the settings held in memory to the laser converters; it does not store them to device
    /// memory.
    /// </summary>
    public override void Set()
    {
      SetLaserParameters(Settings);
    }

    /// <summary>
    ///   Writes the offset, mod, mod2 and diode reference values to the laser.
    ///   Nothing is written while the user flags mark the laser parameters as not set.
    /// </summary>
    private void SetLaserParameters(LaserParameters laserParameters)
    {
      if (laserParameters == null)
      {
        throw new ArgumentNullException("laserParameters");
      }

      // Reads the flags fresh from the device, so a flag stored elsewhere since the last read is
      // seen.
      userFlagsInterface.Recall();
      if (userFlagsInterface.Settings.LaserParamsNotSet)
      {
        return;
      }

      // 0 number is offset value
      ControlInterface.IOP_WRITE_DAC.Execute((byte)DACIndexEnum.DACX_LASER_OFFSET, laserParameters.Offset);
      // 2 number is mod value
      ControlInterface.IOP_WRITE_DAC.Execute((byte)DACIndexEnum.DACX_LASER_MOD, laserParameters.Mod);
      // 3 number is mod2 value
      ControlInterface.IOP_WRITE_DAC.Execute((byte)DACIndexEnum.DACX_LASER_MOD2, laserParameters.Mod2);
      // 1 number is the diode reference
      ControlInterface.IOP_WRITE_DAC.Execute((byte)DACIndexEnum.DACX_MONITOR_DIODE, laserParameters.DiodeRef);
    }

    public override bool Recall()
    {
      userFlagsInterface.Recall();

      // While the flag is set, the settings are cleared and false is returned, without reading
      // device memory.
      if (userFlagsInterface.Settings.LaserParamsNotSet)
      {
        ((IParameters)Settings).Clear();
        return false;
      }

      return base.Recall();
    }

    public override void Store()
    {
      // The flag is cleared only after the parameters have been written, so Recall never reports
      // unwritten data as set.
      base.Store();
      userFlagsInterface.Recall();
      userFlagsInterface.Settings.LaserParamsNotSet = false;
      userFlagsInterface.Store();
    }
  }
}
