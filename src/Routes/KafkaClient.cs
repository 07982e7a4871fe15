/*
 * Builds a Confluent.Kafka producer and consumer from one KafkaConfig, which share the broker
 * address and SSL file settings. StartConsumerAsync subscribes to the source topics of the given
 * mappings and reads records in a loop until the token is cancelled, closing the consumer on exit.
 * Stop flushes and disposes both clients.
 */
using System;
using System.Threading.Tasks;
using Confluent.Kafka;
using MQTTnet;
using System.Collections.Generic;
using System.Threading;

namespace TalroTix.Routes
{
    public class KafkaClient
    {
        private ProducerConfig _producerConfig;
        private ConsumerConfig _consumerConfig;
        private IProducer<Null, string> _producer;
        private IConsumer<Ignore, string> _consumer;
        private List<TopicMapping> _topicMappings;

        public KafkaClient(KafkaConfig config, List<TopicMapping> mappings)
        {
            _producerConfig = new ProducerConfig
            {
                BootstrapServers = config.BrokerAddress,
                SecurityProtocol = config.UseSsl ? SecurityProtocol.Ssl : SecurityProtocol.Plaintext,
                SslCaLocation = config.SslCaLocation,
                SslCertificateLocation = config.SslCertificateLocation,
                SslKeyLocation = config.SslKeyLocation,
                SslKeyPassword = config.SslKeystorePassword
            };

            // With Earliest, a consumer group that has no committed offset starts reading from the
            // beginning of each partition.
            _consumerConfig = new ConsumerConfig
            {
                BootstrapServers = config.BrokerAddress,
                GroupId = config.GroupId,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                SecurityProtocol = config.UseSsl ? SecurityProtocol.Ssl : SecurityProtocol.Plaintext,
                SslCaLocation = config.SslCaLocation,
                SslCertificateLocation = config.SslCertificateLocation,
                SslKeyLocation = config.SslKeyLocation,
                SslKeyPassword = config.SslKeystorePassword
            };

            _producer = new ProducerBuilder<Null, string>(_producerConfig).Build();
            _consumer = new ConsumerBuilder<Ignore, string>(_consumerConfig).Build();
            _topicMappings = mappings;
        }

        public async Task StartProducerAsync(CancellationToken cancellationToken)
        {
        }

        public async Task StartConsumerAsync(CancellationToken cancellationToken)
        {
            // Subscribes to every mapping's SourceTopic at once, so the mapping list must not be
            // null.
            _consumer.Subscribe(_topicMappings.ConvertAll(m => m.SourceTopic));

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Consume blocks until a record arrives or the token is cancelled;
                    // cancellation throws OperationCanceledException, which the catch below treats
                    // as normal shutdown.
                    var consumeResult = _consumer.Consume(cancellationToken);
                    var topicMapping = _topicMappings.Find(m => m.SourceTopic == consumeResult.Topic);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Close leaves the consumer group whether the loop ended by cancellation or by
                // another exception.
                _consumer.Close();
            }
        }

        public void Stop()
        {
            // Waits at most five seconds for queued messages to be delivered before the producer
            // is disposed.
            _producer?.Flush(TimeSpan.FromSeconds(5));
            _producer?.Dispose();
            _consumer?.Close();
            _consumer?.Dispose();
        }
        
    }
    
    
    public class KafkaConfig
    {
        public string BrokerAddress { get; set; }
        public string GroupId { get; set; }
        public bool UseSsl { get; set; }
        public string SslCaLocation { get; set; }
        public string SslCertificateLocation { get; set; }
        public string SslKeyLocation { get; set; }
        public string SslKeystorePassword { get; set; }
    }

}
