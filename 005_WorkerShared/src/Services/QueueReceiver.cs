/*
 * Pulls single messages from RabbitMQ queues by polling rather than by subscription. The
 * constructor opens one connection and channel to localhost with credentials from RabbitMQ:User
 * and RabbitMQ:Pass, and both are kept until Dispose. ReceberDaFila returns the decoded
 * MensagemFila envelope with its delivery tag, and Ack and Nack act on that tag over the same
 * channel.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text;
using System.Text.Json;
using Worker.Shared.@interface;
using Worker.Shared.Model;

namespace Worker.Shared.Services
{
    public class QueueReceiver : IDisposable
    {
        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly ConnectionFactory _factory;
        private readonly ILogger<QueueReceiver> _logger;

        public QueueReceiver(IConfiguration configuration, ILogger<QueueReceiver> logger)
        {
            _factory = new ConnectionFactory
            {
                HostName = "localhost",
                UserName = configuration["RabbitMQ:User"],
                Password = configuration["RabbitMQ:Pass"],
                DispatchConsumersAsync = true
            };
            // Connecting happens in the constructor, so an unreachable broker or bad credentials
            // make construction throw.
            _connection = _factory.CreateConnection();
            _channel = _connection.CreateModel();
            _logger = logger;
        }

        /// <summary>
        /// JSON envelope shared with QueueSenderService; ClienteId and Dados are the JSON property
        /// names on both sides.
        /// </summary>
        public class MensagemFila<T>
        {
            public string ClienteId { get; set; }
            public T Dados { get; set; }

            /// <summary>
            /// JsonSerializer uses this parameterless constructor when reading a message.
            /// </summary>
            public MensagemFila()
            {
            }

            public MensagemFila(string clienteId, T dados)
            {
                ClienteId = clienteId;
                Dados = dados;
            }
        }

        public class QueueMessage<T>
        {
            public T Body { get; set; }
            public ulong DeliveryTag { get; set; }
        }

        public QueueMessage<MensagemFila<T>>? ReceberDaFila<T>(string queueName)
        {
            try
            {
                // Declaring on every read creates the queue if it is absent; declaring it with
                // settings that differ from an existing queue raises a broker error, which the
                // catch turns into null.
                _channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
                // With autoAck true, the broker treats the message as acknowledged as soon as it
                // is handed over.
                var result = _channel.BasicGet(queueName, true);

                // An empty queue and a caught error both return null.
                if (result == null)
                    return null;

                var body = result.Body.ToArray();
                var mensagemStr = Encoding.UTF8.GetString(body);
                // Malformed JSON throws JsonException and is returned as null; the JSON literal
                // null yields a wrapper whose Body is null.
                var mensagem = JsonSerializer.Deserialize<MensagemFila<T>>(mensagemStr);

                return new QueueMessage<MensagemFila<T>>
                {
                    Body = mensagem,
                    DeliveryTag = result.DeliveryTag
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao receber mensagem da fila {queueName}", queueName);
                return null;
            }
        }

        public void Ack(ulong deliveryTag) => _channel.BasicAck(deliveryTag, multiple: false);

        /// <summary>
        /// requeue defaults to true, which puts the message back in the queue.
        /// </summary>
        public void Nack(ulong deliveryTag, bool requeue = true) =>
            _channel.BasicNack(deliveryTag, multiple: false, requeue: requeue);

        /// <summary>
        /// Closes the channel before its connection.
        /// </summary>
        public void Dispose()
        {
            _channel?.Dispose();
            _connection?.Dispose();
        }
    }



}
