/*
 * Base for framing schemes that pull complete messages out of a receive buffer and hand each one
 * to an engine. A subclass's DetectMessage finds one framed message and trims the buffer.
 * CheckForMessage repeats this until no frame remains and passes each message to the engine set by
 * SetEngine.
 */
namespace talmeTor.Chameleon
{
    using System.Text;

    public abstract class Wrapper
    {
        private Engine m_Engine;

        //constructor
        protected Wrapper()
        {}

        //to append or remove wrapper functionality
        public abstract string AddWrapper(string messageData);
        public abstract bool DetectMessage(StringBuilder buffer, StringBuilder message);

        public int CheckForMessage(StringBuilder buffer, Transport aTransport)
        {
            int count = 0;
            StringBuilder message = new StringBuilder();
            // Loops until no complete frame is left; the same builder is reused, so DetectMessage
            // must overwrite it on each hit.
            while (DetectMessage(buffer,message))
            {
                count++;
                try
                {
                    this.OnMessage(message, aTransport);
                }
                catch (ChameleonException e)
                {
                    m_Engine.GetLog().Println(e.StackTrace);
                    m_Engine.GetLog().Println(e.ToString());
                }
            }
            System.GC.KeepAlive(this);
            return count;
        }

        private void OnMessage(StringBuilder messageData, Transport aTransport)
        {
            // Without an engine the message is dropped, though CheckForMessage still counts it.
            if(null != this.m_Engine)
            {
                this.m_Engine.ParseMessage(messageData.ToString(),aTransport);
            }
           
            System.GC.KeepAlive(this);
        }
		
		public void SetEngine(Engine aEngine)
		{
			this.m_Engine = aEngine;
		}
		
		public Engine GetEngine()
		{
			return this.m_Engine;
		}
    }
}
