namespace EEPROMFileGenerator
{
    /// <summary>
    /// Holds no state or behaviour; nothing in the program constructs or calls it.
    /// </summary>
    class DataProcess
    {
        public DataProcess()
        {

        }

    }
}
