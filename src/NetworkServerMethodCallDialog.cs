/*
 * Runs the server side of one remote method call as a step machine driven by incoming messages.
 * Begin makes it wait for a method header, and the dispatcher resolves that header for this
 * connection. The dialog then replies with a true value and collects one parameter value per
 * message, acknowledging each value except the last. Once the header's parameter count is reached,
 * or at once if that count is zero, ExecuteMethod passes the header and the collected values to
 * the dispatcher and sends back the result. The step, header, value list and index carry over
 * between Receive calls.
 */
using System;
using System.Collections.Generic;
using Quatevia.Tools;
using System.Reflection;

namespace Quatevia.Network
{
    public class NetworkServerMethodCallDialog 
		: 
		NetworkServerDialog
    {
        public enum NetworkServerMethodCallDialogStep
        {
            Begin,
            WaitMethodHeader,
            WaitParametersValues,
            WaitEnding
        }

        /// <summary>
        /// Receive handles only WaitMethodHeader and WaitParametersValues; in Begin or WaitEnding
        /// every message falls to the default branch and is ignored.
        /// </summary>
        NetworkServerMethodCallDialogStep step;

        NetworkMessageMethodHeader methodHeader;
        
        /// <summary>
        /// Filled in the header's parameter order; nothing in this class clears it.
        /// </summary>
        List<NetworkMessageValue> methodParametersValues;
        /// <summary>
        /// Index of the next expected type in the header's list, equal to the number of values
        /// collected so far.
        /// </summary>
        int parameterIndex;

		public NetworkServerMethodCallDialog(NetworkServerDispatcher _dispatcher, int _connexionId):base(_dispatcher, _connexionId)
        {
            methodParametersValues = new List<NetworkMessageValue>();
            name = "Method Call Dialog";
        }

        public override void Begin()
        {
            base.Begin();
            step = NetworkServerMethodCallDialogStep.WaitMethodHeader;
        }

        #region Event Handling

        public override void Receive(NetworkMessage _message)
        {
            base.Receive(_message);
            switch (step)
            {
                default:
                    break;
                case NetworkServerMethodCallDialogStep.WaitMethodHeader:
                    if (_message is NetworkMessageMethodHeader)
                    {
                        methodHeader = _message as NetworkMessageMethodHeader;
                        MethodInfo methodInfo = null;
                        try
                        {
                            methodInfo = ServerDispatcher.FindMethod(
                                ConnectionId,
                                methodHeader);
                        }
                        catch (DispatcherException _exception)
                        {
                            // Aborted once: a second abort notice would end the client's next
                            // dialog.
                            Abort(_exception, true);
                            return;
                        }

                        if (methodInfo == null)
                        {
                            Abort(new DispatcherException(
                                string.Format("No method \"{0}\" found", 
                                methodHeader.MethodName)),
                                true);
                        }
                        else
                        {
                            // With no parameters there is nothing to wait for, so the client gets
                            // the true acknowledgement followed straight away by the result.
                            if (methodHeader.ParametersTypes.ParametersCount == 0)
                            {
                                step = NetworkServerMethodCallDialogStep.WaitEnding;
                                Send(new NetworkMessageValue(true));
                                ExecuteMethod();
                            }
                            else
                            {
                                step = NetworkServerMethodCallDialogStep.WaitParametersValues;
                                // Reset so that counting starts at the header's first parameter
                                // type.
                                parameterIndex = 0;
                                Send(new NetworkMessageValue(true));
                            }
                        }
                    }
                    else
                    {
                        Abort(new DispatcherException(
                            string.Format("{0} : Unexpected message (Expecting {1} and has received {2})", 
                                GetType().Name, 
                                typeof(NetworkMessageValue).Name,
                                _message.GetType().Name))
                            ,true);
                    }
                    break;
                case NetworkServerMethodCallDialogStep.WaitParametersValues:
                    if (_message is NetworkMessageValue)
                    {
                        object parameterValue = (_message as NetworkMessageValue).Value;

                        // The value must be null or one the declared type can hold; a mismatched
                        // value aborts the dialog.
                        if(parameterValue == null || methodHeader.ParametersTypes.ParameterType(parameterIndex).IsAssignableFrom(
                            parameterValue.GetType()))
                        {
                            methodParametersValues.Add(
                                new NetworkMessageValue(parameterValue));
                            parameterIndex++;

                            // Example with two parameters: after the header is acknowledged, the
                            // first value is stored (index 1) and acknowledged. The second value
                            // is stored (index 2), and since 2 >= 2 the method runs and its result
                            // takes the place of an acknowledgement.
                            if (parameterIndex >= methodHeader.ParametersTypes.ParametersCount)
                            {
                                ExecuteMethod();
                            }
                            else
                            {
                            	Send(new NetworkMessageValue(true));
                            }
                        }
                        else
                        {
                            Abort(new DispatcherException(
                                string.Format(Messages.Dispatcher.DispatcherBadMethodParameter,
                                parameterIndex,
                                methodHeader.MethodName)),
                                true);
                        }
                    }
                    else
                    {
                        Abort(new DispatcherException(
                            string.Format("{0} : Unexpected message (Expecting {1} and has received {2})",
                                GetType().Name,
                                typeof(NetworkMessageValue).Name,
                                _message.GetType().Name))
                            ,true);
                    }
                    break;
                }
        }

        #endregion
    
        void ExecuteMethod()
        {
            try
            {
                // The dispatcher receives the NetworkMessageValue wrappers in declared order, with
                // the header that identifies the method.
                object result = ServerDispatcher.CallMethod(
                    ConnectionId, 
                    methodHeader, 
                    methodParametersValues);

                step = NetworkServerMethodCallDialogStep.WaitEnding;

                Send(new NetworkMessageValue(result));
            }
            catch (Exception _exception)
            {
                // Any exception here, not only DispatcherException, ends the dialog through Abort;
                // if CallMethod throws, no result is sent.
                Abort(_exception, true);
            }
        }
    }
}
