/*
 * Frames messages between a one-character header and a two-character trailer. AddWrapper surrounds
 * outgoing text with them. DetectMessage extracts the first complete frame from the receive buffer
 * and keeps only the text that follows it.
 */
namespace talmeTor.Chameleon
{
    using System.Text;

    public class WrapperLlp : Wrapper
    {
        const string LLPheader = "\u000B";
        const string LLPtrailer = "\u001C\r";

        public override string AddWrapper(string messageData)
        {
            return LLPheader+messageData+LLPtrailer;
        }

        public override bool DetectMessage(StringBuilder stringBuffer, StringBuilder message)
        {            
            string internalString = stringBuffer.ToString();
            int v_LlpHeaderIndex = internalString.IndexOf(LLPheader, System.StringComparison.Ordinal);
            // With no header there is no frame, and the buffer is left untouched so later data can
            // complete it.
            if(v_LlpHeaderIndex<0 || v_LlpHeaderIndex>=internalString.Length)
            {
                System.GC.KeepAlive(this);
                return false;
            }

            // The search starts at the header, so a trailer that comes before the header is
            // ignored.
            int v_LlpTrailerIndex = internalString.IndexOf(LLPtrailer,v_LlpHeaderIndex, System.StringComparison.Ordinal);
            if(v_LlpTrailerIndex<0 || v_LlpTrailerIndex>=internalString.Length)
            {
                System.GC.KeepAlive(this);
                return false;
            }
            
            if(internalString.Length > v_LlpTrailerIndex+1)
            {
                if (internalString[v_LlpTrailerIndex + 1] != '\r')
                {
                    System.GC.KeepAlive(this);
                    return false;   
                }
            }
            else
            {
                System.GC.KeepAlive(this);
                return false;
            }

            // Text before the header is dropped, and the +2 skips both trailer characters; e.g.
            // buffer "x" + header + "ABC" + trailer + "y" yields message "ABC" and leaves buffer
            // "y".
            message.Length = 0;
            message.Append(internalString.Substring(v_LlpHeaderIndex + 1, v_LlpTrailerIndex - v_LlpHeaderIndex - 1));
            stringBuffer.Length = 0;
            stringBuffer.Append(internalString.Substring(v_LlpTrailerIndex + 2));            
            System.GC.KeepAlive(this);
            return true;
        }
    }
}
