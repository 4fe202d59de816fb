namespace MouseSpinner
{
    /// <summary>
    /// Should emulate the behavior of the SpinnerControlBoard class so that someone can test all of  the 
    /// application code without the MVI-2 connected to the computer.
    /// </summary>
    internal class SpinnerControlBoardEmulator : ISpinnerControlBoard
    {
        private uint _angle;
        public void Home()
        {
            _angle = 0;
        }

        public void RotateTo(uint degreesFromHome)
        {
            // Matches the hardware's wrap, e.g. 370 reads back as 10.
            _angle = degreesFromHome % 360;
        }

        public uint GetCurrentAngle()
        {
            return _angle;
        }

        public bool Initialize(string config, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }

        public bool IsConnected()
        {
            return true;
        }

        public void Abort()
        {
        }
    }
}
