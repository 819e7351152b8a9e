/*
 * Holds a method's sequence points in an array and answers lookups by IL offset and by start line.
 * Offset lookup assumes the points are sorted by ascending Offset, while line lookups scan in
 * stored order. A null or empty set answers every query with null.
 */
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    public class SequencePointSet
    {
        private readonly SequencePoint[] _sequencePoints;

        public SequencePointSet()
        {
            _sequencePoints = null;
        }

        public SequencePointSet(IEnumerable<SequencePoint> sequencePoints)
        {
            // The points are copied into an array once, so later changes to the source sequence do
            // not reach this set.
            this._sequencePoints = sequencePoints?.ToArray();
        }

        /// <summary>
        /// Returns the last point whose Offset is at or below ilOffset. For example, with offsets
        /// 0, 5, 12 and 20, an ilOffset of 14 returns the point at 12.
        /// </summary>
        public  SequencePoint? GetActiveSequencePoint(int ilOffset )
        {
            // With a null array the lifted comparison yields false, so a null array and an empty
            // one both take this branch.
            if (_sequencePoints?.Length > 0 != true)
            {
                return null;
            }

            int start = 0;
            int end = _sequencePoints.Length - 1;

            // Before all sequence points?
            if( _sequencePoints[start].Offset > ilOffset )
            {
                return null;
            }

            // is there a single sequence point?
            if( start == end )
            {
                return _sequencePoints[start];
            }

            // Between two consecutive?
            if (_sequencePoints[start + 1].Offset > ilOffset)
            {
                return _sequencePoints[start];
            }

            // After all sequence points?
            if( _sequencePoints[end].Offset <= ilOffset )
            {
                return _sequencePoints[end];
            }

            // Binary search
            while( true )
            {
                // The loop keeps Offset[start] <= ilOffset < Offset[end], which the checks above
                // establish. Tracing 14 over 0, 5, 12 and 20: middle 1 moves start to 1, then
                // middle 2 matches because 12 <= 14 < 20.
                var middle = start + (end - start) / 2;

                var isBefore = _sequencePoints[middle].Offset <= ilOffset;
                var isAfter = _sequencePoints[middle + 1].Offset > ilOffset;

                if( isBefore )
                {
                    if( isAfter )
                    {
                        return _sequencePoints[middle];
                    }

                    start = middle;
                }
                else
                {
                    if( !isAfter )
                    {
                        // This is reached only when a point's offset exceeds ilOffset while the
                        // next point's does not, which needs unsorted offsets; the method then
                        // returns null.
                        break; 
                    }

                    end = middle;
                }

            }

            return null;
        }

        public  SequencePoint? FindSequencePoint(int startLine)
        {
            if (_sequencePoints?.Length > 0 != true)
            {
                return null;
            }

            for (int i = 0; i < _sequencePoints.Length; i++)
            {
                // The first point in stored order with that StartLine wins.
                if (_sequencePoints[i].StartLine == startLine)
                {
                    return _sequencePoints[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Get the first sequence point that is not hidden.
        /// </summary>
        public SequencePoint? FindFirstNonHiddenSequencePoint()
        {
            if (_sequencePoints?.Length > 0 != true)
            {
                return null;
            }

            for ( int i = 0; i < _sequencePoints.Length; i++ )
            {
                if( !_sequencePoints[i].IsHidden() )
                {
                    return _sequencePoints[i];
                }
            }

            return null;
        }
    }
}
