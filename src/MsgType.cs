namespace VtRemote.Common
{
    /// <summary>
    /// 레코드 평문의 첫 바이트에 실리는 메시지 종류. 값은 호출하는 쪽이 정한다.
    /// </summary>
    public enum MsgType : byte
    {
    }
}
