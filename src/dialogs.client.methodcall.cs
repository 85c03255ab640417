/*
 * Runs a remote method call from the client as a step-by-step exchange in which the server
 * confirms each message before the next one is sent. After Begin, each server reply passed to
 * Receive is checked against the current step: acceptance of the opening message leads to sending
 * the method header, acceptance of the header leads to sending the arguments one at a time, and
 * the final value ends the dialog. Any refusal or unexpected message type aborts the dialog and
 * notifies the server.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Quatevia.Network
{
	public class NetworkClientMethodCallDialog : NetworkClientDialog
	{
		public enum NetworkClientMethodCallDialogStep
		{
			Begin,
			WaitMethodValidation,
			WaitParameterValidation,
			WaitReturnValue,
			End
		};
		
		private NetworkClientMethodCallDialogStep step;
		private NetworkMessageMethodHeader methodHeader;
		private List<NetworkMessageValue> methodParametersValues;
		private int parameterIndex;
		
		/// <summary>
		/// Wraps each argument in its own NetworkMessageValue up front, keeping their order; a null
		/// array is treated as having no arguments.
		/// </summary>
		public NetworkClientMethodCallDialog(NetworkClientDispatcher _dispatcher, int _connexionId, int _objectId, MethodInfo _methodInfo, object[] _parametersValues) : base(_dispatcher, _connexionId)
		{
			/* Dialogue client serveur de type MethodCall
			 */
			
			methodParametersValues = new List<NetworkMessageValue>();
			name = Messages.Dispatcher.NetworkClientDialogMethodCallName;
			methodHeader = new NetworkMessageMethodHeader(_objectId, _methodInfo);

			if (_parametersValues != null)
			{
				for(int i = 0; i < _parametersValues.Length; i++)
				{
					methodParametersValues.Add(new NetworkMessageValue(_parametersValues[i]));
				}
			}
		}
		
		/// <summary>
		/// Must be called before any Receive. It resets the step and asks the server to open a
		/// MethodCall dialog.
		/// </summary>
		public override void Begin()
		{
			step = NetworkClientMethodCallDialogStep.Begin;
			base.Begin();
			Send(new NetworkMessageDialogBegin(Constants.DialogTypes.MethodCall));
		}
		
		public override void Receive(NetworkMessage _message)
		{
			base.Receive (_message);
			
			switch(step)
			{
				case NetworkClientMethodCallDialogStep.Begin :
					if (_message is NetworkMessageValue)
					{
						// Only a boxed boolean true counts as acceptance. False or any other
						// value, for example the int 1, is handled as a refusal.
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							step = NetworkClientMethodCallDialogStep.WaitMethodValidation;
							Send(methodHeader);
						}
						else
						{
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherDialogRefused, GetType().Name)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;

				case NetworkClientMethodCallDialogStep.WaitMethodValidation :
					if (_message is NetworkMessageValue)
					{
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							// The server's reply to the last argument is read as the return value,
							// so the last argument gets no separate validation. With no arguments
							// nothing more is sent and the next reply is the result; with one
							// argument it is sent and the dialog goes straight to WaitReturnValue.
							if (methodParametersValues.Count == 0)
							{
								step = NetworkClientMethodCallDialogStep.WaitReturnValue;
							}
							else
							{
								if (methodParametersValues.Count == 1)
								{
									parameterIndex = 0;
									step = NetworkClientMethodCallDialogStep.WaitReturnValue;
									Send(methodParametersValues[0]);
								}
								else
								{
									parameterIndex = 0;
									step = NetworkClientMethodCallDialogStep.WaitParameterValidation;
									Send(methodParametersValues[0]);
								}
							}
						}
						else
						{
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMethodHeader, methodHeader.MethodName)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;
				
				case NetworkClientMethodCallDialogStep.WaitParameterValidation :
					if (_message is NetworkMessageValue)
					{
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							// The index advances only on acceptance. With three arguments:
							// argument 0 was sent earlier; accepting it gives index 1, and since 1
							// is less than 2 the dialog keeps waiting; accepting that gives index
							// 2, and since 2 is at least 2 the step switches before the last
							// argument is sent.
							parameterIndex++;
							
							if (parameterIndex >= (methodParametersValues.Count - 1))
							{
								step = NetworkClientMethodCallDialogStep.WaitReturnValue;
							}

							Send(methodParametersValues[parameterIndex]);
						}
						else
						{
							// parameterIndex still points at the argument the server just refused,
							// because it is advanced only on acceptance.
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMethodParameter, parameterIndex, methodHeader.MethodName)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;

				case NetworkClientMethodCallDialogStep.WaitReturnValue :
					if (_message is NetworkMessageValue)
					{
						// Any value ends the dialog as a success, including false or an exception
						// object, and becomes Result.
						End((_message as NetworkMessageValue).Value, true);
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;
			}
		}
		
		private NetworkClientMethodCallDialogStep Step { get {return step;} }
	}
}
