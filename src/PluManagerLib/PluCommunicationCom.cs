/*
 * Declares shared types for working with a cash register: an interface for a device's identity and
 * printing traits, enums for session commands, outcomes and progress messages, and a struct
 * describing one PLU item. None of them holds logic or shared state; they only fix the names and
 * shapes of values passed between callers.
 */
using System;
using Veltano.PluManager.Communication;

namespace Veltano.PluManager
{
    /// <summary>
    /// Only Version and Motto have setters, so through this interface callers can change those two
    /// and only read the rest.
    /// </summary>
    public interface IEcr
    {
        string Make { get; }
        string Model { get; }
        string FriendlyName { get; }
        string Version { get; set; }
        string Motto { get; set; }
        int ReceiptWidth { get; }
        int PrinterType { get; }
        int EJType { get; }
    }

    /// <summary>
    /// Members are numbered implicitly from 0 in order (NONE = 0, DOWNLOAD_LISTS = 1), so inserting
    /// or reordering one shifts every later value wherever they are stored or compared as integers.
    /// </summary>
    public enum COMMUNICATION_COMMAND
    {
        NONE,
        DOWNLOAD_LISTS,
        UPLOAD_LISTS,
        HEADER_DOWNLOAD,
        FOOTER_DOWNLOAD,
        GET_LISTS_INFO,
        GET_HD_FD_MSG_INFO,
        GET_PERCENT_RATES,
        GET_MINUS_PERCENT_RATE,
        GET_PLUS_PERCENT_RATE,
        GET_PRINTER_INTENSITY,
        GET_BARCODE_TYPE,
        GET_FOREIGN_CURRENCIES,
        GET_ALL_CONFIG,
        GET_ALL_FISCALIZATION,
        GET_TAX_RATES,
        GET_GROUPS,
        GET_PLU_STATS,
        GET_ALL_PLU_ITEMS,
        GET_IMAGE_INFO,
        IMAGE_DOWNLOAD,
        IMAGE_UPLOAD,
        SET_HEADER_INFO,
        SET_FOOTER_INFO,
        SET_PERCENT_RATES,
        SET_PLUS_PERCENT_RATE,
        SET_MINUS_PERCENT_RATE,
        SET_PRINTER_INTENSITY,
        SET_BARCODE_TYPES,
        SET_FOREIGN_CURRENCIES,
        SET_ALL_CONFIG,
        SET_TAX_RATES,
        SET_DEPARTMENTS,
        CLEAR_EDIT_PLU_ITEMS,
        SET_ALL_PLU_ITEMS,
        SET_MASTER_PASSWORD,
        SET_CLERK_PASSWORD,
        PAIRING_SESSION,
        ECHO_MESSAGE,
        CLEAR_EDIT_PLU_ITEMS_ALL,
        GET_ALL_PLU_DEP_TAX_ITEMS,
        SET_ALL_PLU_DEP_TAX_ITEMS,
        GET_FIRMWARE_INFO,
        GET_MASTER_PASSWORD,
        GET_CLERK_PASSWORD,
        UPDATE_PLU_PRICE_STOCK,
        DELETE_ALL_PLU_ITEMS,
        GET_RECYCLE_ITEMS,
        SET_RECYCLE_ITEMS,
        GET_MERCHANT_INFO,
        SET_MERCHANT_INFO,
        GET_MERCHANT_ADDRESS_INFO,
        SET_MERCHANT_ADDRESS_INFO,
        GET_USER_INFO,
        SET_USER_INFO,
        GET_SERVICE_INFO,
        SET_SERVICE_INFO,
        SET_ALL_FISCALIZATION,
        GET_LEASING_PARAM,
        SET_LEASING_PARAM,
        CASH_CONNECTION
    }

    /// <summary>
    /// WRONG_PASSWORD is 0, so an unassigned COMMUNICATION_STATE reads as a wrong password rather
    /// than as FAILED.
    /// </summary>
    public enum COMMUNICATION_STATE
    {
        WRONG_PASSWORD,
        COMPLETED,
        FAILED
    }

    public enum COMMUNICATION_MESSAGE
    {
        UPDATE_PROGRESSBAR,
        UPDATE_STATUS,
        EXCEPTION,
        SOCKET_EXCEPTION,
        ASK_PASSWORD,
        COMMUNCATION_SUCCESSFUL
    }

    public struct PluItemInfo
    {
        public int ItemNumber;
        public int Index;
        /// <summary>
        /// A long holds a 13-digit code such as 1234567890123, which exceeds int's maximum of
        /// 2147483647.
        /// </summary>
        public long Barcode;
        public Boolean IsSold;
    }
}
