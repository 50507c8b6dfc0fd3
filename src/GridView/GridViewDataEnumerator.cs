/*
 * Walks a fixed index range of a DataView, so a data-bound grid sees only one page of rows. The
 * first MoveNext jumps to the start index, and later calls step forward by one. Enumeration ends
 * once the index reaches the exclusive end, so a start at or past the end yields nothing.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace ZentaRel.RenmeTo.GridView {

    internal class GridViewDataEnumerator : IEnumerator {
        private int _currIndex;
        private DataView _dv;
        private int _endIndex;
        private int _startIndex;

        internal GridViewDataEnumerator(DataView dv, int startIndex, int endIndex) {
            _dv = dv;
            _startIndex = startIndex;
            _endIndex = endIndex;
            _currIndex = -1;
        }

        public bool MoveNext() {
            if (_currIndex == -1) {
                _currIndex = _startIndex;
            }
            else if (_currIndex < _endIndex) {
                _currIndex++;
            }
            return (_currIndex < _endIndex);
        }

        public void Reset() {
            _currIndex = -1;
        }

        public object Current {
            get {
                if (_currIndex == -1) {
                    throw new InvalidOperationException();
                }
                return _dv[_currIndex];
            }
        }
    }

}
