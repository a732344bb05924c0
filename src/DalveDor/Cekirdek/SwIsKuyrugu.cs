/*
 * Runs queued actions one at a time, in the order they were added, on a single background STA
 * thread that is started lazily. Calistir makes sure the worker is alive and then adds the action
 * to a blocking collection. The worker first fixes the thread's culture, then drains the queue. It
 * raises the busy flag around each action and prints any exception to the console, so one failing
 * action does not stop the loop. Durdur closes the queue, and the loop ends once the remaining
 * work is done.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DalveDor.Cekirdek
{
    /// <summary>
    /// İş kuyruğu (SwIsKuyrugu).
    /// İşler tek bir STA iş parçacığında, eklendikleri sırayla çalıştırılır.
    /// </summary>
    internal static class SwIsKuyrugu
    {
        private static readonly BlockingCollection<Action> _kuyruk = new BlockingCollection<Action>();
        private static Thread _isci;
        private static readonly object _kilit = new object();
        /// <summary>
        /// Volatile so that threads reading Mesgul see the value the worker thread last wrote.
        /// </summary>
        private static volatile bool _mesgul;

        public static bool Mesgul { get { return _mesgul; } }
        public static int Bekleyen { get { return _kuyruk.Count; } }

        private static void Baslat()
        {
            lock (_kilit)
            {
                // A live worker is reused; only a missing or finished thread is replaced, and the
                // lock keeps two callers from starting two workers.
                if (_isci != null && _isci.IsAlive) return;
                _isci = new Thread(Dongu) { IsBackground = true, Name = "DalveDor-SW-STA" };
                _isci.SetApartmentState(ApartmentState.STA);
                _isci.Start();
            }
        }

        private static void Dongu()
        {
            // Çalışma kültürü sabitlenir.
            Seer.Ortak.Kultur.Kilitle();
            // Blocks while the queue is empty and ends only after CompleteAdding has been called
            // and every queued action has been taken.
            foreach (var is_ in _kuyruk.GetConsumingEnumerable())
            {
                _mesgul = true;
                try { is_(); }
                catch (Exception ex)
                {
                    Console.WriteLine();
                    Console.WriteLine("✗ İş sırasında hata: " + ex.GetType().Name);
                    Console.WriteLine("  " + ex.Message);
                    if (ex.InnerException != null) Console.WriteLine("  İç hata: " + ex.InnerException.Message);
                }
                finally { _mesgul = false; }
            }
        }

        /// <summary>İşi STA kuyruğuna ekler.</summary>
        public static void Calistir(Action is_)
        {
            if (is_ == null) return;
            Baslat();
            _kuyruk.Add(is_);
        }

        /// <summary>İşi kuyruğa ekler; iş bitince geri çağrıyı çalıştırır.</summary>
        public static void Calistir(Action is_, Action bitince)
        {
            // The finally runs bitince on the worker thread even when is_ throws; the exception
            // still reaches the loop's catch and is printed there.
            Calistir(() => { try { is_(); } finally { if (bitince != null) bitince(); } });
        }

        public static void Durdur()
        {
            // After this, no more work is accepted; the worker finishes what is already queued and
            // its loop then exits.
            try { _kuyruk.CompleteAdding(); }
            catch (InvalidOperationException) { }
        }
    }
}
