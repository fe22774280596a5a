/*
 * Publishes one JSON message per call to RabbitMQ on localhost, opening and disposing a fresh
 * connection and channel each time.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using System;
using System.Text;
using System.Text.Json;

namespace Worker.Shared.Services
{
    public class QueueSenderService
    {
        private readonly ConnectionFactory _factory;

        public QueueSenderService(IConfiguration configuration)
        {
            _factory = new ConnectionFactory
            {
                HostName = "localhost",
                UserName = configuration["RabbitMQ:User"],
                Password = configuration["RabbitMQ:Pass"],
            };
        }

        public void EnviarParaFila<T>(string clienteId, string nomeFila, T mensagemObj)
        {
            using var connection = _factory.CreateConnection();
            using var channel = connection.CreateModel();

            // The queue, the direct exchange controle and the binding are declared on every send,
            // so a first publish works even on an empty broker.
            channel.QueueDeclare(queue: nomeFila, durable: true, exclusive: false, autoDelete: false, arguments: null);
            channel.ExchangeDeclare(exchange: "controle", type: ExchangeType.Direct, durable: true);
            // Example: client C1 and queue notas give routing key C1.notas, bound to queue notas,
            // so messages from different clients reach the same queue.
            var bindingKey = clienteId + "." + nomeFila;
            channel.QueueBind(queue: nomeFila, exchange: "controle", routingKey: bindingKey);

            // Wrapping the object in MensagemFila lets QueueReceiver read ClienteId and Dados
            // back.
            var mensagemStr = JsonSerializer.Serialize(new QueueReceiver.MensagemFila<T>(clienteId, mensagemObj));
            var body = Encoding.UTF8.GetBytes(mensagemStr);
            var properties = channel.CreateBasicProperties();
            // A persistent message in a durable queue survives a broker restart.
            properties.Persistent = true;

            channel.BasicPublish(
                exchange: "controle",
                routingKey: bindingKey,
                basicProperties: properties,
                body: body);

            Console.WriteLine($"[x] Enviado para {bindingKey} via exchange 'controle': {mensagemStr}");
        }


    }

}
