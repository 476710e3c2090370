/*
 * Contract for a view that lists processes in named navigation groups, adding, updating and
 * removing entries per process or per session ID.
 */
using System.Windows.Forms;
using BWSmartClientCore;

namespace JalnoVio {
    public interface BWProcViewIfc {
        Control init(SelectProcess cbSelProc);
        void addNavGroup(string name, bool expand);
        bool addProcItem(BWPrcInfo pi, BWSession s);
        bool updateProcItem(BWPrcInfo pi, BWSession s);
        bool removeProcItem(BWPrcInfo pi);
        bool removeProcItems(int sessionID);
        void clear();
    }
}
