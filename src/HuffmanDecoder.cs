using System.Windows.Forms;

namespace FocusPockus
{
	/// <summary>
	/// Huffman decoding tree.
	/// </summary>
	internal class HuffmanDecoder
	{
        /// <summary>
        /// Static so the recursive calls on child nodes share one leaf counter. Initialize resets
        /// it, so only one tree can be built at a time.
        /// </summary>
        protected static uint m_uiNextLeafIdx = 0;
        protected HuffmanDecoder[] m_hdecBranches = null;
        protected byte m_btLeafValue = 0;

        /// <summary>
        /// Initalizes huffman decoder with bit lengths and values 
        /// taken from the table data
        /// </summary>
        /// <param name="abtData">Table data</param>
        /// <param name="uiOffset">Offset of the table in the data</param>
		internal void Initialize(byte [] abtData, uint uiOffset)
		{
			// Must be reset before each build, or leaf values would continue from the previous
			// table.
			m_uiNextLeafIdx = 0;
            
            // The first 16 bytes from the offset hold the code counts for each bit length,
            // the leaf values follow them

            // Create branches
            CreateBranches(abtData, uiOffset, 0);
		}

        /// <summary>
        /// Рекурсивное создание веток дерева
        /// </summary>
        /// <param name="abtData">Данные таблицы</param>
        /// <param name="uiOffset">Смещение таблицы в данных</param>
        /// <param name="uiLevel">Текущий уровень дерева</param>
        protected void CreateBranches(byte[] abtData, uint uiOffset, uint uiLevel)
		{
            // Число кодов на данном уровне дерева
            uint uiCount = 0;

            // After the loop, iBitLen is the code length of the next unassigned leaf, found where
            // the running code count first exceeds the leaf index.
            int iBitLen = 0;
            // Общее число кодов
            for ( ; iBitLen < 16 && uiCount <= m_uiNextLeafIdx; iBitLen++)
            {
                uiCount += abtData[iBitLen + uiOffset];
            }

            // Если общее число кодов больше индекса последнего листка, то данный уровень
            // не до конца заполнен, следовательно необходимо создать новые ветви
            if (uiCount > m_uiNextLeafIdx)
            {
                // If we're too deep, return
                if (uiLevel >= iBitLen)
                {
                    // Get data for leaf
                    m_btLeafValue = abtData[m_uiNextLeafIdx + uiOffset + 16];
                    // Leaves are taken in order, shortest codes first.
                    m_uiNextLeafIdx++;
                    return;
                }

                // Create two more nodes at the current level
                m_hdecBranches = new HuffmanDecoder[2];

                // Building the 0 branch before the 1 branch assigns codes in ascending order. With
                // counts of one code of length 1 and two of length 2, the values become "0", "10"
                // and "11".
                m_hdecBranches[0] = new HuffmanDecoder();
                m_hdecBranches[0].CreateBranches(abtData, uiOffset, uiLevel+1);

                m_hdecBranches[1] = new HuffmanDecoder();
                m_hdecBranches[1].CreateBranches(abtData, uiOffset, uiLevel+1);
            }
		}

        /// <summary>
        /// Декодирование значения из потока
        /// </summary>
        /// <param name="binStream">Бинарный поток</param>
        /// <returns>Декодированное значение</returns>
        internal int Decode(RawBinReader binStream)
		{
            HuffmanDecoder curTree = this;

            // One bit is read per level until a node without branches is reached. A node past the
            // last code has no branches and yields 0.
            while (curTree.m_hdecBranches != null)
            {
                // Читаем бит и в зависимости от его значения поворачиваем в левую или правую ветвь
                curTree = curTree.m_hdecBranches[binStream.ReadBits(1)];
            }
            
            return curTree.m_btLeafValue;
		}
	}
}
