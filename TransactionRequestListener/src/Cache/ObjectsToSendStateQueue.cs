/*
 * Holds the ids of cached objects that wait to be sent and sends each one to its terminal's
 * plugin, one at a time. CheckQueue rebuilds the queue from every key in the shared cache. It then
 * dequeues and sends that many ids, pausing five seconds after each. Enqueue only adds to the
 * current queue, and the next CheckQueue replaces that queue. The constructor runs CheckQueue at
 * once, so creating an instance blocks until every cached object has been tried.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using TransactionRequestListener.SPinClient;

namespace TransactionRequestListener.Cache
{
    public class ObjectsToSendStateQueue
    {
        private Queue<Guid> _queue { get; set; }

        // Enqueue and CheckQueue run one at a time, so the queue is never replaced or read by two callers at once.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(Guid id)
        {
            _queue.Enqueue(id);
        }

        public ObjectsToSendStateQueue()
        {
            CheckQueue();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckQueue()
        {
            try
            {
                // Building a new queue from the cache throws away the previous contents, including
                // any ids added by Enqueue since the last pass.
                _queue = new Queue<Guid>(Spin.ObjectsToSendCache.Keys);
                var queueCount = _queue.Count;
                if(queueCount > 0)
                {
                    Spin.Write($"Queue size: {queueCount} items");
                }

                for (int i = 0; i < queueCount; i++) 
                {
                    // A failure for one id is swallowed so that the remaining ids are still tried.
                    try
                    {
                        var id = _queue.Dequeue();
                        SendObject(id);
                        // The pause happens while the instance lock is held, so a pass over n ids
                        // keeps Enqueue waiting for at least 5n seconds.
                        Thread.Sleep(5000);
                    }
                    catch(Exception) { }
                }
            }
            catch(Exception e)
            {
                Spin.Write($"CheckQueue error:\n{e}");
            }
            
        }

        private void SendObject(Guid id)
        {
            try
            {
                // An id that is no longer in the cache is skipped without a log line. Wait blocks
                // this thread until the send completes.
                if(Spin.ObjectsToSendCache.TryGetById(id, out ObjectToSend obj))
                {
                    var spinClient = new SpinClient(obj.TerminalURL);
                    spinClient.SentToFrontPlugin(id, "/trl/update", obj.ObjectJson).Wait();
                }
            }
            catch(Exception e)
            {
                Spin.Write($"SendObject error \n{e}");
            }            
        }
    }
}
