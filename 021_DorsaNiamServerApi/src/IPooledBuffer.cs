/*
 * A disposable text buffer whose editing methods return the buffer itself, so calls can be
 * chained, as in b.Append("x").Append('y').
 */
namespace DorsaNia.mServer.Api {
    using System;

    public interface IPooledBuffer : IDisposable {
        IPooledBuffer Append(string s);
        IPooledBuffer Append(char c);
        IPooledBuffer AppendFormat(string s, params object[] prms);
        IPooledBuffer Remove(int startIndex, int length);
        IPooledBuffer Insert(int index, string value);
        IPooledBuffer Replace(string s1, string s2);
        IPooledBuffer Replace(char c1, char c2);

        int Length { get; set; }
        void Clear();
    }
}
