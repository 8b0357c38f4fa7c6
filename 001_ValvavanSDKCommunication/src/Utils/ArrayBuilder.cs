using System;
using System.Collections.Generic;
using System.Text;

namespace Valvavan.SDK.Communication.Utils
{
    public class ArrayBuilder
    {
        readonly List<byte[]> _items = new List<byte[]>();
        int _totalSize = 0;

        public void Add(short value)
        {
            var bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            _items.Add(bytes);
            _totalSize += 2;
        }

        public void Add(ushort value)
        {
            var bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            _items.Add(bytes);
            _totalSize += 2;
        }

        public void Add(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            _items.Add(bytes);
            _totalSize += bytes.Length;
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[_totalSize];
            int position = 0;

            foreach (var item in _items)
            {
                Array.Copy(item, 0, result, position, item.Length);
                position += item.Length;
            }

            return result;
        }
    }
}
