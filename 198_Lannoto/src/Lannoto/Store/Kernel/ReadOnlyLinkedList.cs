/*
 * Chains memory blocks into segments so they can be exposed as one ReadOnlySequence without
 * copying. Each appended block becomes a node whose RunningIndex is the total length of all
 * earlier blocks. ReadOnlySequence needs this index to compute positions and length.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Kernel {
    public sealed class ReadOnlyLinkedList<T> {
        private Node _head;
        private Node _tail;

        public ReadOnlyLinkedList() {
        }
        public ReadOnlyLinkedList(IEnumerable<ReadOnlyMemory<T>> memories) {
            if (memories != null) {
                foreach (var memory in memories) {
                    this.Append(memory);
                }
            }
        }

        public bool IsEmpty {
            get {
                return this._head == null;
            }
        }

        public void Append(ReadOnlyMemory<T> memory) {
            // Example: appending blocks of 3 and 5 items gives running indices 0 and 3, and the
            // next block would start at 8.
            var node = new Node(memory, this._tail?.NextRunningIndex ?? 0);

            if (this._tail != null) {
                this._tail.Next = node;
            }

            this._tail = node;

            if (this._head == null) {
                this._head = node;
            }
        }

        /// <summary>
        /// startSegmentIndex is an offset into the head block and endSegmentIndex an offset into
        /// the tail block; a negative end means the tail's full length.
        /// </summary>
        public ReadOnlySequence<T> ToReadOnlySequence(int startSegmentIndex = 0, int endSegmentIndex = -1) {
            if (this.IsEmpty) {
                // An empty list gives an empty sequence.
                return default;
            }

            if (endSegmentIndex < 0) {
                endSegmentIndex = this._tail.Memory.Length;
            }

            return new ReadOnlySequence<T>(this._head, startSegmentIndex, this._tail, endSegmentIndex);
        }
        public static implicit operator ReadOnlySequence<T>(ReadOnlyLinkedList<T> linkedList) {
            return linkedList.ToReadOnlySequence();
        }

        private class Node : ReadOnlySequenceSegment<T> {
            public Node(ReadOnlyMemory<T> memory, long runningIndex) {
                base.Memory = memory;
                base.RunningIndex = runningIndex;
            }

            /// <summary>
            /// Hides the base Next so the list can link nodes; the cast holds because only Node
            /// instances are ever linked.
            /// </summary>
            public new Node Next {
                get {
                    return (Node) base.Next;
                }
                set {
                    base.Next = value;
                }
            }

            public long NextRunningIndex => base.RunningIndex + base.Memory.Length;
        }
    }
}
