namespace EEPROMFileGenerator
{
    /// <summary>
    /// Holds no state or behaviour; nothing shown constructs or calls it.
    /// </summary>
    class DataProcess
    {
        public DataProcess()
        {

        }

    }
}
