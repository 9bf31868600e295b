namespace Lorvatec.WeighStation.Adapters.Command
{
    /// <summary>
    /// 设备SSI协议的一帧报文
    /// </summary>
    public readonly record struct SsiMessage(byte Opcode, byte Source, byte Status, byte[] Data);
}
