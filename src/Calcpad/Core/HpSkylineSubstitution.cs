using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using SysVector = System.Numerics.Vector<double>;

namespace Calcpad.Core
{
    // Serial and row-parallel forward/backward substitution for a skyline factor, vectorised
    // across right-hand sides with System.Numerics.Vector. Forward substitution runs the rows
    // top-down as dot products over each row's profile; backward substitution scatters each row
    // into the rows above it. The row-parallel variant works in windows of rows and spreads the
    // work of each window over the threads, so that no two tasks write the same row.
    internal static class HpSkylineSubstitution
    {

        private static readonly int W = SysVector.Count;
        /// <summary>
        /// Example: with 256-bit vectors W is 4, so a block holds 8 right-hand sides, stored as two
        /// vectors per row.
        /// </summary>
        internal static readonly int BlockWidth = 2 * W;

        // Factors with no more entries than this are solved without the row-parallel sweep.
        internal const long ParallelSize = 4000000;

        // Entries held by the factor: the sum of its row lengths.
        internal static long FactorSize(double[][] L)
        {
            // The sum is a long because the total entries of a large factor can exceed the int
            // range.
            long size = 0;
            foreach (double[] Lj in L)
                size += Lj.Length;
            return size;
        }

        // The reciprocal of the pivot of each row, stored as the row's last entry.
        internal static double[] InverseDiagonal(double[][] L)
        {
            int n = L.Length;
            var dinv = new double[n];
            for (int j = 0; j < n; j++)
            {
                double[] Lj = L[j];
                // A zero pivot gives an infinite reciprocal rather than an exception.
                dinv[j] = 1.0 / Lj[Lj.Length - 1];
            }
            return dinv;
        }

        // Right-hand sides are solved in blocks of BlockWidth columns. One fillColumn(j, Z, slot) call per
        // right-hand side j (0 <= j < count) writes it into the block buffer Z at [i*BlockWidth + slot].
        // Slots past count in the last block are left at zero. Returns the count solution columns (length n each).
        internal static double[][] Solve(double[][] L, int[] start, double[] dinv, bool ldlt, int count,
            Action<int, double[], int> fillColumn)
        {
            var solver = new BlockSolver
            {
                count = count,
                fillColumn = fillColumn,
                Factor = L,
                start = start,
                dinv = dinv,
                ldlt = ldlt,
                Size = L.Length,
                Solution = new double[count][]
            };
            int blocks = (count + BlockWidth - 1) / BlockWidth;
            int processors = Environment.ProcessorCount;
            // Example with W = 4 and 16 processors: 40 right-hand sides make 5 blocks, and 2 * 5
            // <= 16, so a factor over ParallelSize takes the row-parallel sweep one block at a
            // time.
            bool parallel = processors > 1 && FactorSize(L) > ParallelSize && 2 * blocks <= processors;
            // With no right-hand sides blocks is 0, nothing runs and an empty array is returned.
            if (parallel || blocks == 1)
            {
                // Too few blocks to fill the cores: the blocks run one after another, and on a large
                // factor each of them spreads its substitution over the threads.
                for (int block = 0; block < blocks; block++)
                    solver.SolveBlock(block, parallel);
            }
            else
            {
                // Blocks have separate buffers and write disjoint Solution entries. Here
                // fillColumn may be called from several threads at once.
                Parallel.For(0, blocks, solver.RunBlock);
            }
            return solver.Solution;
        }

        private sealed class BlockSolver
        {
            public int count;
            public int Size;
            public Action<int, double[], int> fillColumn;
            public double[][] Factor;
            public int[] start;
            public double[] dinv;
            public bool ldlt;
            public double[][] Solution;

            internal void RunBlock(int block) => SolveBlock(block, false);

            internal void SolveBlock(int block, bool parallelSweep)
            {
                int firstColumn = block * BlockWidth;
                int span = Math.Min(BlockWidth, count - firstColumn);

                // A new array is zeroed, which keeps the unused slots of the last block at zero.
                var Z = new double[(long)Size * BlockWidth];
                for (int q = 0; q < span; q++)
                    fillColumn(firstColumn + q, Z, q);

                if (parallelSweep)
                    SubstituteParallel(Factor, start, dinv, ldlt, Z, 2);
                else
                    SubstituteSerial(Factor, start, dinv, ldlt, Z, 2);

                for (int q = 0; q < span; q++)
                {
                    var col = new double[Size];
                    for (int i = 0; i < Size; i++)
                        col[i] = Z[i * BlockWidth + q];
                    Solution[firstColumn + q] = col;
                }
            }
        }

        // First row of Z with a nonzero entry; the zero rows at its head are skipped by the forward pass.
        private static int FirstNonzeroRow(double[] Z, int q)
        {
            var Zv = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
            for (int i = 0, n = Zv.Length / q; i < n; i++)
            {
                for (int t = 0; t < q; t++)
                    if (Zv[i * q + t] != SysVector.Zero) return i;
            }
            // When all rows are zero this returns the row count, which is n for a block buffer.
            return Zv.Length / q;
        }

        // Serial forward/backward substitution for the block Z of right-hand sides, q vectors per row:
        // right-hand side j of row i at [i*q*W + j].
        internal static void SubstituteSerial(double[][] L, int[] start, double[] dinv, bool ldlt, double[] Z, int q)
        {
            int n = L.Length;
            var Zv = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
            Span<SysVector> acc = stackalloc SysVector[2 * q];
            // In a lower-triangular solve, leading zero right-hand-side rows stay zero, so the
            // forward pass starts at first and skips the columns before it. If the whole block is
            // zero, first is n and the forward pass does nothing.
            int first = FirstNonzeroRow(Z, q);

            // forward
            for (int i = first; i < n; i++)
            {
                double[] Li = L[i];
                int i0 = start[i];
                int k0 = Math.Max(i0, first);
                int ib = i * q;
                if (i > k0)
                {
                    ForwardDot(Li, i0, k0, i, Zv, q, acc);
                    // The two accumulators from the unrolled loop are added here. Outside the q ==
                    // 2 path the second one stays zero after the clear.
                    for (int t = 0; t < q; t++) Zv[ib + t] -= acc[t] + acc[q + t];
                }
                var s = Scale(dinv, ldlt, i);
                for (int t = 0; t < q; t++) Zv[ib + t] *= s;
            }

            // backward: each row is scaled, then scattered into the rows of its profile above it.
            if (ldlt) ScaleByD(dinv, Zv, q);
            // Rows go in descending order: row i is final once every row below it has scattered
            // into it, and only then may it be scattered upward.
            for (int i = n - 1; i >= 0; i--)
            {
                int k0 = start[i];
                int ib = i * q;
                // For a Cholesky factor the same reciprocal pivot is applied in both passes, since
                // L^T shares the diagonal of L.
                var s = Scale(dinv, ldlt, i);
                for (int t = 0; t < q; t++) Zv[ib + t] *= s;
                ScatterSub(L[i], k0, k0, i, Zv, i, q);
            }
        }

        // Row-parallel forward/backward substitution, in windows of rows.
        internal static void SubstituteParallel(double[][] L, int[] start, double[] dinv, bool ldlt, double[] Z, int q)
        {
            int n = L.Length;
            int processors = Environment.ProcessorCount;
            // Rows solved together as one window.
            int window = 256;
            // Rows handled by one task when the columns before a window are applied to it.
            int rowChunk = Math.Max(8, 256 / processors);

            int first = FirstNonzeroRow(Z, q);
            Span<SysVector> acc = stackalloc SysVector[2 * q];
            for (int start0 = first; start0 < n; start0 += window)
            {
                int end = Math.Min(n, start0 + window);

                // Contributions of the columns before the window, split by rows over the tasks:
                // each task reads only solved rows and writes only its own.
                Parallel.For(0, (end - start0 + rowChunk - 1) / rowChunk, g =>
                {
                    // Spans are ref structs and cannot be captured by a lambda, so each task casts
                    // Z afresh and keeps its own accumulators.
                    var Zv = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
                    Span<SysVector> accL = stackalloc SysVector[2 * q];
                    int i1 = Math.Min(end, start0 + (g + 1) * rowChunk);
                    for (int i = start0 + g * rowChunk; i < i1; i++)
                    {
                        int i0 = start[i];
                        int k0 = Math.Max(i0, first);
                        // Only columns before the window are applied here. Those rows were
                        // finished by earlier windows, so no task reads a row another task is
                        // writing.
                        if (k0 < start0)
                        {
                            ForwardDot(L[i], i0, k0, start0, Zv, q, accL);
                            int ib = i * q;
                            for (int t = 0; t < q; t++) Zv[ib + t] -= accL[t] + accL[q + t];
                        }
                    }
                });

                // The window: its remaining contributions from the columns inside it, then the diagonal scaling.
                var Z2 = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
                for (int i = start0; i < end; i++)
                {
                    double[] Li = L[i];
                    int i0 = start[i];
                    // Starting at start0 picks up exactly the columns the parallel step left out,
                    // so each entry of the row is used once.
                    int k0 = Math.Max(i0, start0);
                    int ib = i * q;
                    if (i > k0)
                    {
                        ForwardDot(Li, i0, k0, i, Z2, q, acc);
                        for (int t = 0; t < q; t++) Z2[ib + t] -= acc[t] + acc[q + t];
                    }
                    var s = Scale(dinv, ldlt, i);
                    for (int t = 0; t < q; t++) Z2[ib + t] *= s;
                }
            }

            // backward
            if (ldlt) ScaleByD(dinv, MemoryMarshal.Cast<double, SysVector>(Z.AsSpan()), q);
            // Each window scales its rows and scatters them within the window. The contributions to the
            // rows before the window are then split by target row over the tasks, so every written row
            // belongs to exactly one task.
            for (int end = n; end > 0; end -= window)
            {
                // Backward windows are aligned to n, not to first. Each row is scaled only after
                // every row below it has scattered into it.
                int start0 = Math.Max(0, end - window);
                var Z2x = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
                int reach = start0;
                for (int i = end - 1; i >= start0; i--)
                {
                    int k0 = start[i];
                    int ib = i * q;
                    var s = Scale(dinv, ldlt, i);
                    for (int t = 0; t < q; t++) Z2x[ib + t] *= s;
                    ScatterSub(L[i], k0, Math.Max(k0, start0), i, Z2x, i, q);
                    if (k0 < reach) reach = k0;
                }

                // No row of the window reaches before it: nothing is left to scatter.
                if (reach >= start0) continue;

                int b0 = start0, b1 = end, lo = reach, width = b0 - lo;
                // Aims for at least 64 target rows per task and never more tasks than processors:
                // width 100 gives one chunk.
                int chunks = Math.Min(processors, Math.Max(1, width / 64));
                // Each task owns the target rows lo2..hi2-1 and reads only window rows, which are
                // final by now. A row before the window is scaled later, when its own window comes
                // up, after all rows below it have scattered into it.
                Parallel.For(0, chunks, c =>
                {
                    var Z2 = MemoryMarshal.Cast<double, SysVector>(Z.AsSpan());
                    // The product is taken in long so width * c cannot overflow int. With width
                    // 1000 and 8 chunks, chunk 3 covers lo+375 to lo+499.
                    int lo2 = lo + (int)((long)width * c / chunks);
                    int hi2 = lo + (int)((long)width * (c + 1) / chunks);
                    // Window rows are applied in ascending order here but descending in the serial
                    // pass, so results can differ from it by rounding.
                    for (int i = b0; i < b1; i++)
                    {
                        int k0 = start[i];
                        int from = Math.Max(lo2, k0);
                        if (from < hi2) ScatterSub(L[i], k0, from, hi2, Z2, i, q);
                    }
                });
            }
        }

        // Dot of row Li (starting at column i0) with the right-hand side rows k0..kEnd-1:
        // acc[t] + acc[q + t] holds the sum for vector t. Rows are unrolled by 2.
        private static void ForwardDot(double[] Li, int i0, int k0, int kEnd, Span<SysVector> Z, int q, Span<SysVector> acc)
        {
            acc.Clear();
            if (kEnd <= k0) return;
            if (q == 2)
            {
                int i = k0;
                for (; i + 1 < kEnd; i += 2)
                {
                    var a0 = new SysVector(Li[i - i0]);
                    var a1 = new SysVector(Li[i + 1 - i0]);
                    int c0 = q * i;
                    int c1 = c0 + q;
                    for (int t = 0; t < q; t++)
                    {
                        // MultiplyAddEstimate fuses only where the hardware supports it, so the
                        // last bits of the result can vary between machines.
                        acc[t] = Vector.MultiplyAddEstimate(a0, Z[c0 + t], acc[t]);
                        acc[q + t] = Vector.MultiplyAddEstimate(a1, Z[c1 + t], acc[q + t]);
                    }
                }
                if (i < kEnd)
                {
                    var a = new SysVector(Li[i - i0]);
                    int c0 = q * i;
                    for (int t = 0; t < q; t++) acc[t] = Vector.MultiplyAddEstimate(a, Z[c0 + t], acc[t]);
                }
                return;
            }
            for (int i = k0; i < kEnd; i++)
            {
                var a = new SysVector(Li[i - i0]);
                int c0 = q * i;
                for (int t = 0; t < q; t++) acc[t] = Vector.MultiplyAddEstimate(a, Z[c0 + t], acc[t]);
            }
        }

        // Scatter row k (starting at column k0) into the right-hand side rows jFrom..jTo-1:
        // Z[j] -= Lk[j - k0] * Z[k] for each of the q vectors of the row.
        private static void ScatterSub(double[] Lk, int k0, int jFrom, int jTo, Span<SysVector> Z, int k, int q)
        {
            // The q == 2 path reads without bounds checks. It needs k0 <= jFrom and jTo <= k, so
            // that only off-diagonal entries of Lk are read, and Z must hold the vectors of row k.
            if (jTo <= jFrom) return;
            if (q == 2)
            {
                ref SysVector Zref = ref MemoryMarshal.GetReference(Z);
                ref double Lkref = ref MemoryMarshal.GetArrayDataReference(Lk);
                var zk0 = Unsafe.Add(ref Zref, 2 * k);
                var zk1 = Unsafe.Add(ref Zref, 2 * k + 1);
                nint j0 = k0;
                for (nint j = jFrom; j < jTo; j += 1)
                {
                    var a = new SysVector(Unsafe.Add(ref Lkref, j - j0));
                    ref SysVector zj = ref Unsafe.Add(ref Zref, 2 * j);
                    zj -= a * zk0;
                    ref SysVector zj1 = ref Unsafe.Add(ref zj, 1);
                    zj1 -= a * zk1;
                }
                return;
            }
            for (int j = jFrom; j < jTo; j++)
            {
                var a = new SysVector(Lk[j - k0]);
                int cj = j * q;
                int ck = k * q;
                for (int t = 0; t < q; t++) Z[cj + t] -= a * Z[ck + t];
            }
        }

        // Diagonal scaling of row i: the reciprocal pivot for a Cholesky factor, one for the
        // unit diagonal of an LDL^T factor.
        private static SysVector Scale(double[] dinv, bool ldlt, int i)
        {
            if (!ldlt) return new SysVector(dinv[i]);
            return SysVector.One;
        }

        // For an LDL^T factor, multiplies every row by its entry of D^-1 between the forward and backward passes.
        private static void ScaleByD(double[] dinv, Span<SysVector> Zv, int q)
        {
            int n = dinv.Length;
            for (int j = 0; j < n; j++)
            {
                var d = new SysVector(dinv[j]);
                int jb = j * q;
                for (int t = 0; t < q; t++) Zv[jb + t] *= d;
            }
        }
    }
}
