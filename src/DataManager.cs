/*
 * Keeps one shared, in-memory list of Sample objects, reached only through Instance because the
 * constructor is private, and wraps adding, removing and clearing on that list.
 */
using System.Collections.Generic;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// データセットの管理を行うクラス
    /// </summary>
    internal class DataManager
    {
        //シングルトン用
        static DataManager instance;
        public static DataManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // Built on the first read of Instance; later reads return this same object.
                    instance = new DataManager();
                }
                return instance;
            }
        }

        //データサンプルリスト
        public List<Sample> Samples { get; private set; }

        private DataManager()
        {
            Samples = new List<Sample>();
        }

        /// <summary>
        /// サンプルを追加する
        /// </summary>
        public void AddSample(Sample sample)
        {
            Samples.Add(sample);
        }

        /// <summary>
        /// サンプルを削除する
        /// </summary>
        public void RemoveSample(Sample sample)
        {
            // Removes only the first equal entry; if none matches, the list is left unchanged.
            Samples.Remove(sample);
        }

        /// <summary>
        /// サンプルを削除する
        /// </summary>
        public void RemoveSample(int index)
        {
            // Throws ArgumentOutOfRangeException when index is negative or not less than
            // Samples.Count.
            Samples.RemoveAt(index);
        }


        /// <summary>
        /// サンプルを全て削除する
        /// </summary>
        public void RemoveAllSamples()
        {
            Samples.Clear();
        }

    }
}
