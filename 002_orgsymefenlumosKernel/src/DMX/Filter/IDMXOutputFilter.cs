/*
 * Filter hook mapping a DMX value at an address to the output byte.
 */
namespace org.symefen.lumos.Kernel.DMX.Filter {
    public interface IDMXOutputFilter {

        byte filterDMXValue(int address, byte value);

    }
}
