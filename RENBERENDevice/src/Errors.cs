/*
 * Numeric error codes: result codes 0 and 101 to 115, where an error arose (output, input, input
 * data), and how to respond (retry, clear, continue input).
 */
namespace RENBEREN.Device
{
	public enum ErrorCode: int 
	{ 
		Success = 0, 
		Closed = 101, 
		Claimed = 102, 
		NotClaimed = 103, 
		NoService = 104, 
		Disabled = 105, 
		Illegal = 106, 
		NoHardware = 107, 
		Offline = 108, 
		NoExist = 109, 
		Exists = 110, 
		Failure = 111, 
		Timeout = 112, 
		Busy = 113, 
		Extended = 114, 
		Deprecated = 115 
	}

	public enum ErrorLocus: int 
	{ 
		Output = 1, 
		Input = 2, 
		InputData = 3 
	}

	public enum ErrorResponse: int 
	{ 
		Retry = 11, 
		Clear = 12, 
		ContinueInput = 13 
	}
}
