using System;

namespace SolbeVex.Common.Converters
{
    ///<summary>Interface for converter</summary>
    ///<typeparam name="TOriginalData">Type of data to convert from</typeparam>
    ///<typeparam name="TParsedData">Type of data to convert to</typeparam>
    public interface IConverter<in TOriginalData, out TParsedData>
    {
        ///<summary>Convert odd format to another</summary>
        ///<param name="data">Data to convert from</param>
        ///<returns>The converted data</returns>
        TParsedData Convert(TOriginalData data);
    }
}
