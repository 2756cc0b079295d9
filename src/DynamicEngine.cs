namespace talmeTor.Chameleon
{
	/// <summary>
	/// This is a mapping engine that parses messages into an anonymous {Message} table.
	/// Usually, for an HL7 application, this is the *default* method
	/// </summary>
	public class DynamicEngine : Engine
	{
		/// <summary>
		/// The mapping engine constructor: It creates the Mapping Engine Handle. This is
		///		the handle to the Mapping Engine.
		/// </summary>
		public DynamicEngine()
		{
		}

		/// <summary>
		/// The original method was hidden because this object is parsing a message
		/// into a specific table and the method needs to writeen to handle that
		/// special case.
		/// </summary>
		/// <param name="flatwire"></param>
		/// <param name="messageTable"></param>
		/// <returns></returns>
		public int ParseMessageDynamically(string flatwire, Table messageTable)
		{
			// *
			// Parse a message into an anonymous {Message} table. 
			// 
			// Parameters:
			// * flatwire - null terminated ASCII message to be parsed. 
			// * msg_idx - returns the index of the parsed message 
			// * table_handle - the null terminated ASCII message will be placed in this empty table 
			// 
			// Returns:
			// fe_gram_result_bad - for an invalid message 
			// fe_incomplete_data - for an incomplete message
			// fe_envelope_result_bad - envelope level error 
			// fe_missing_msg_type - msh.9 is missing or invalid 
			// fe_unknown_msg_type - or msh.9 doesn't correspond to the name of an available message 
			// 
			return Parse(flatwire, messageTable);
		}
	}
}
