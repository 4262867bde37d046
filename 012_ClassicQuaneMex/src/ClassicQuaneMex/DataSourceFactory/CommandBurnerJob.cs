/*
 * Holds the settings of one burn job, which JobGenerator reads field by field to write the job XML
 * file. No property checks its value. BurnNumber starts at 1, the other numbers start at 0 and the
 * strings start at null, and a null string ends up as an empty element in the file.
 */
namespace ClassicQuaneMex.DataSourceFactory
{
    internal class CommandBurnerJob
    {

        private string type;
        private int discToGI;
        /// <summary>
        /// Starts at 1 rather than 0, although createBurnJob in CommandBurnerMessager always sets
        /// it.
        /// </summary>
        private int burnNumber = 1;
        private string source;
        private int discType;
        private string password;
        private string volumnlabel;

        public CommandBurnerJob()
        { 
        
        
        }

        public string TYPE
        {
            set
            {
                this.type = value;
            }
            get
            {
                return this.type;
            }
        }

        public int BurnNumber
        {
            set
            {
                // The inequality test only skips assigning the same value again. No change
                // notification is raised, so the effect is the same as a direct assignment.
                if (burnNumber != value)
                {
                    this.burnNumber = value;

                }
            }
            get
            {

                return this.burnNumber;
            }
        }


        public int DISCTOGI
        {

            set
            {
                this.discToGI = value;

            }

            get
            {
                return this.discToGI;
            }
        }

        public string SOURCE
        {

            set
            {
                this.source = value;
            }
            get
            {
                return this.source;
            }
        }

        public int DISCTYPE
        {
            set
            {
                this.discType = value;

            }
            get
            {
                return this.discType;
            }

        }

        public string PASSWORD
        {
            set
            {
                this.password = value;
            }
            get
            {
                return this.password;
            }
        }

        public string VOLUMNLABLE
        {
            set
            {
                this.volumnlabel = value;
            }
            get
            {
                return this.volumnlabel;
            }
        }

    }
}
