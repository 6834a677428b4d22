/*
 * Defines a type that is both a message listener and a message producer under a fixed producer ID.
 */
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;

namespace org.symefen.lumos.Kernel.Messaging
{
	class PropertyValueChangedBundler : IMessageListener, IMessageProducer
	{
		/// <summary>
		/// MessageManager keys this producer by this ID, so a second producer registered with the
		/// same ID causes AlreadyRegisteredException.
		/// </summary>
		string IMessageProducer.ProducerID {
			get { return "PropertyValueChangedBundler"; }
		}
		
		void IMessageListener.onMessage(IMessage message)
		{
		}
	}
}
