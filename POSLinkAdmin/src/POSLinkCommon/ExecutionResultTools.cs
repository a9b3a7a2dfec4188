/*
 * Converts an internal execution result into the public ExecutionResult.Code returned to callers
 * of the admin layer. The one static method reads the code stored in an InternalExecutionResult
 * and returns the public code of the same name. Any value it does not list falls back to
 * UnknownError. No state is kept between calls, so it can be called at any point after the
 * internal result's code has been set.
 */
using POSLinkAdmin;

namespace POSLinkCommon
{
    internal class ExecutionResultTools
    {
        /// <summary>
        /// Maps by member name, not by numeric value, so a code added to one enum needs a matching
        /// case here or it silently becomes UnknownError. A null argument throws
        /// NullReferenceException at the GetErrorCode call.
        /// </summary>
        internal static ExecutionResult.Code ParseToAdminExecutionCode(InternalExecutionResult result)
        {
            switch (result.GetErrorCode())
            {
                case InternalExecutionResult.Code.UnknownError:
                    {
                        return ExecutionResult.Code.UnknownError;
                    }
                case InternalExecutionResult.Code.Ok:
                    {
                        return ExecutionResult.Code.Ok;
                    }
                case InternalExecutionResult.Code.RecvAckTimeout:
                    {
                        return ExecutionResult.Code.RecvAckTimeout;
                    }
                case InternalExecutionResult.Code.RecvDataTimeout:
                    {
                        return ExecutionResult.Code.RecvDataTimeout;
                    }
                case InternalExecutionResult.Code.ConnectError:
                    {
                        return ExecutionResult.Code.ConnectError;
                    }
                case InternalExecutionResult.Code.SendDataError:
                    {
                        return ExecutionResult.Code.SendDataError;
                    }
                case InternalExecutionResult.Code.RecvAckError:
                    {
                        return ExecutionResult.Code.RecvAckError;
                    }
                case InternalExecutionResult.Code.RecvDataError:
                    {
                        return ExecutionResult.Code.RecvDataError;
                    }
                case InternalExecutionResult.Code.ExceptionalHttpStatusCode:
                    {
                        return ExecutionResult.Code.ExceptionalHttpStatusCode;
                    }
                case InternalExecutionResult.Code.LrcError:
                    {
                        return ExecutionResult.Code.LrcError;
                    }
                case InternalExecutionResult.Code.PackRequestError:
                    {
                        return ExecutionResult.Code.PackRequestError;
                    }
                case InternalExecutionResult.Code.UnpackResponseError:
                    {
                        return ExecutionResult.Code.UnpackResponseError;
                    }
                // All twelve named internal codes have their own case, so this only catches
                // undefined values cast into the enum, for example (Code)42, which come out as
                // UnknownError.
                default:
                    {
                        return ExecutionResult.Code.UnknownError;
                    }
            }
        }
    }
}
