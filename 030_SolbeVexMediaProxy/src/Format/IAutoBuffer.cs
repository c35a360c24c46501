namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Growable read buffer of MrStream.
    /// </summary>
    public interface IAutoBuffer
    {
        int Pos { get; }

        byte[] Data { get; }

        int FreeSpace { get; }

        void SetRead(int count);

        void ResetFind();

        int Find(byte[] arr);

        void Discard(int posToSave);
    }
}
