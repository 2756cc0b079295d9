using System;



//! A Message is a special subclass of chameleon.Table's. It's used to parser messages.
/*!
The Message object is used to hold data that is either parsed from an HL7 message (or any supported input message type) or generated into a string of the output type (a HL7 message, etc.). The reason why Message is a subclass of Table is because hl7 messages (and in fact all supported file types) are stored as matrixes with messages as the top level rows and then fields as the bottom rows.

There are typically 2 ways to get a Message object. You can either get it from a user callback or can create your own in code.
*/
namespace talmeTor.Chameleon
{
public class Message :Table
{

    ///! This is a backreference to the engine that manages this memory.
    private Engine m_Engine;
    ///! This is a number corresponding to Chameleon's memory segmentation.
    private int m_MessageIndex;
    /// <summary>
    /// Starts true, and only the building constructor clears it, so Dispose skips the disposed-flag
    /// step for messages wrapped from an existing table handle.
    /// </summary>
    private Boolean is_disposed = true;
    private Boolean hasCalledGenerate = false;


    /*!
			\param 	Engine This is the engine which is creating a message object.
			\param	int	This is the chameleon channel index we want to create a message for.
	*/
    public Message(Engine aEngine, int messageIndex)
    {
        is_disposed = false;
        m_Engine = aEngine;
        m_MessageIndex = messageIndex;
        m_Engine.CreateEmptyMessageTable( this ,messageIndex);
        // A built message starts with one row; it calls the base method because the public AddRow
        // here always throws.
        base.AddRow();
    }
    public Message(Engine aEngine, int messageIndex, IntPtr tableHandle)
        : base(tableHandle)
    {
        m_Engine = aEngine;
        m_MessageIndex = messageIndex;
    }
    public Message(Engine aEngine, int messageIndex, int tableHandle)
        : base((System.IntPtr)tableHandle)
    {
        m_Engine = aEngine;
        m_MessageIndex = messageIndex;
    }
    override protected void Dispose(Boolean disposing)  
    {
        if(!is_disposed)
        {
        try 
        {
		if(disposing)
		{
		}
        is_disposed = true;
        }
        finally
        {
            // Runs even if the cleanup above throws, so the base table is still released.
            base.Dispose(disposing);
        }
    }
        }
    public String GenerateMessage() 
    {
        // Allows generating only once per object, since the first call disposes it.
        if (hasCalledGenerate)
            {
            ChameleonException.ThrowChameleonException("Illegal call to generateMessage.  Either this Message object was produced by parsing an object at which point it makes no sense to be invoking it or this is the second time you have invoked this function.");
            }
        
        String returnValue;
        returnValue = m_Engine.Generate(this,m_MessageIndex);
        
        // Keeps this object reachable until Generate returns, so the finalizer cannot free the
        // native table while the engine still reads it.
        System.GC.KeepAlive(this);
        // Generate has already copied the message out, so the native table can go now; later use
        // of this object is refused by the flag set below.
        Dispose();
        hasCalledGenerate = true;
        return returnValue;
    }

    /*!
			Throws an exception because for messages we don't add a new 'row' via this call.
	*/
    public void AddRow() 
    {
    ChameleonException.ThrowChameleonException("addRow() method not used for message object.");
    System.GC.KeepAlive(this);
     }
}
}
