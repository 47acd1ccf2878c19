/*
 * Keeps one process-wide current sequence, reached through GetInstance; CurSeq is whatever was
 * last assigned.
 */
namespace PelteTor.Common
{
    /// <summary>
    /// 序列
    /// </summary>
    public class Sequence
    {
        public bool OpenSeq2;                               // 同时运行第二序列
    }

    /// <summary>
    /// 当前序列, 未选择序列时为 null
    /// </summary>
    public class SeqInterface
    {
        private static SeqInterface _mself;

        public Sequence CurSeq { get; set; }

        public static SeqInterface GetInstance()
        {
            if (_mself == null) _mself = new SeqInterface();
            return _mself;
        }
    }
}
