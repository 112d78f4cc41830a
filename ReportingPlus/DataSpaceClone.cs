using System.IO;
using InForum.DataEngine;

namespace ReportingPlus
{
    /// <summary>
    /// Clone of current data space
    /// </summary>
    class DataSpaceClone : DataSpace
    {
        /// <summary>
        /// load current dataSpace into clone
        /// </summary>
        internal DataSpaceClone(DataSpace dataSpace, ExtendedMacroValueDelegate macroEval)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                dataSpace.Serialize(stream);
                stream.Flush();
                // Rewind so Deserialize reads the serialized data from the start.
                stream.Position = 0;
                // The macro evaluator is attached only while deserializing and is cleared
                // afterwards.
                ExtendedMacroValue = macroEval;
                Deserialize(stream);
                ExtendedMacroValue = null;
            }
        }
    }
}
