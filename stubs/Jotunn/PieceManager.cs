// Stand-in for the Jotunn modding library (not available here): the piece manager (build pieces onto their piece tables).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Collects build pieces and puts them on their piece tables when the host raises the registration.</summary>
    public class PieceManager
    {
        private static PieceManager s_instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        /// <summary>Raised after the pieces went onto their tables (see RaisePiecesRegistered).</summary>
        public static event Action OnPiecesRegistered;

        /// <summary>Adds the piece (its prefab also to the PrefabManager); false when a piece of that name is already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            string name = customPiece.PiecePrefab.name;
            if (GetPiece(name) != null)
            {
                Debug.LogWarning("[Jotunn] Piece '" + name + "' is already added - not adding it again.");
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            foreach (CustomPiece piece in _pieces)
            {
                if (piece.PiecePrefab != null && piece.PiecePrefab.name == pieceName) return piece;
            }
            return null;
        }

        /// <summary>
        /// Stand-in only: does what the library does when the game's ObjectDB wakes in a world,
        /// then raises OnPiecesRegistered. Each added piece gets its station and requirement items
        /// (looked up by prefab name now) and goes into the m_pieces of its table: the PieceTable
        /// of the ObjectDB item whose prefab (or whose table) has the configured name. The host
        /// calls it after ItemManager.RaiseItemsRegistered.
        /// </summary>
        public static void RaisePiecesRegistered()
        {
            foreach (CustomPiece piece in Instance._pieces)
            {
                if (piece.PiecePrefab == null) continue;
                piece.Resolve();
                PieceTable table = FindPieceTable(piece.PieceTable);
                if (table == null)
                {
                    Debug.LogWarning("[Jotunn] Piece table '" + piece.PieceTable + "' not found - piece '" + piece.PiecePrefab.name + "' is on no table.");
                    continue;
                }
                if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }

        private static PieceTable FindPieceTable(string name)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(name)) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        internal static void ResetState()
        {
            OnPiecesRegistered = null;
            s_instance = null;
        }
    }
}
