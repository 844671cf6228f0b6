using System.Collections.Generic;

namespace ComLib
{
    /// <summary>
    /// Handle general system
    /// </summary>
    public class GeneralSystemList
    {
        private readonly object ListLocker = new object();
        private readonly List<IGeneralSystem> List = new List<IGeneralSystem>();
        public static readonly GeneralSystemList Instance = new GeneralSystemList();

        private GeneralSystemList()
        {

        }
        /// <summary>
        /// Runs OnScheduling for each system under the lock. A system that calls Add or Delete on
        /// this list from inside OnScheduling changes the collection during the foreach, which
        /// makes it throw.
        /// </summary>
        public void DoSystems()
        {
            lock (this.ListLocker)
            {
                foreach (IGeneralSystem System in this.List)
                {
                    System.OnScheduling();
                }
            }
        }
        public void Clear()
        {
            lock (this.ListLocker)
            {
                for (int i = (this.List.Count - 1); i >= 0; i--)
                {
                    this.Delete(this.List[0]);
                }
            }
        }
        public void Add(IGeneralSystem SystemIn)
        {
            lock (this.ListLocker)
            {
                this.List.Add(SystemIn);
            }
        }
        /// <summary>
        /// The system is stopped outside the lock and only then removed. A null argument is
        /// ignored.
        /// </summary>
        public void Delete(IGeneralSystem SysIn)
        {
            if (SysIn == null)
            {
                return;
            }
            SysIn.Stop();
            lock (this.ListLocker)
            {
                this.List.Remove(SysIn);
            }
        }
    }
}
